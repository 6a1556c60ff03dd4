/*
 * Turns a dotted path such as "Frame.X" into a compiled delegate that reads that value from a
 * LoggerEvent, with an IServiceProvider passed through to context-aware members. ResolveSymbol
 * builds the expression tree one segment at a time, and Parse boxes value results, compiles the
 * tree and stores the delegate in a shared static cache keyed by the path string. Resolution is
 * case-insensitive, and unknown segments throw when the path is parsed, not when it is evaluated.
 */
using System.Linq.Expressions;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Expressions;

public class ExtractExpression
{
    /// <summary>
    /// Keyed by the exact expression text, so "frame.x" and "Frame.X" compile and cache separately
    /// even though they resolve to the same member.
    /// </summary>
    private static readonly Dictionary<string, Func<LoggerEvent, IServiceProvider, object>> _cache = new();
    
    public static Func<LoggerEvent, IServiceProvider, object> Parse(string expression)
    {
        if (!_cache.TryGetValue(expression, out var result))
        {
            var parameter = Expression.Parameter(typeof(LoggerEvent), "e");
            var serviceProvider = Expression.Parameter(typeof(IServiceProvider), "sp");
            (var body, var returnType) = ResolveSymbol(expression, parameter, serviceProvider);
            
            if (body == null)
                throw new Exception($"Unknown symbol {expression}");

            // Ensure the return type is always 'object' by boxing value types
            if (!returnType.IsClass)
            {
                body = Expression.TypeAs(body, typeof(object));
            }
            
            // Compilation happens once per distinct string, and later calls reuse the delegate
            // from the cache.
            result = Expression.Lambda<Func<LoggerEvent, IServiceProvider, object>>(body, parameter, serviceProvider).Compile();
            _cache[expression] = result;
        }
        return result;
    }

    private static (Expression?, Type) ResolveSymbol(string symbol, ParameterExpression parameter, ParameterExpression serviceProvider)
    {
        // The walk starts at the event parameter itself, and each segment replaces body with an
        // expression over the previous one.
        var body = (Expression)parameter;
        var currentType = typeof(LoggerEvent);
        var parts = symbol.Split('.');
        foreach (var part in parts)
        {
            // These three casts are matched only while the current type is LoggerEvent, which is
            // normally the first segment. TypeAs yields null when the event is not that subtype,
            // and that null then flows through the guards below. The continue skips the null guard
            // because the cast is applied directly to the parameter.
            if (currentType == typeof(LoggerEvent) && part.Equals("Frame", StringComparison.OrdinalIgnoreCase))
            {
                body = Expression.TypeAs(parameter, typeof(FrameEvent));
                currentType = typeof(FrameEvent);
                continue;
            }
            if (currentType == typeof(LoggerEvent) && part.Equals("Meta", StringComparison.OrdinalIgnoreCase))
            {
                body = Expression.TypeAs(parameter, typeof(MetaEvent));
                currentType = typeof(MetaEvent);
                continue;
            }
            if (currentType == typeof(LoggerEvent) && part.Equals("Busload", StringComparison.OrdinalIgnoreCase))
            {
                body = Expression.TypeAs(parameter, typeof(BusloadEvent));
                currentType = typeof(BusloadEvent);
                continue;
            }

            // Check if the new property belongs to the type
            var propertyInfo = currentType.GetProperty(part,
                System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            Expression member;
            if (propertyInfo != null)
            {
                member = Expression.Property(body, propertyInfo);
                currentType = propertyInfo.PropertyType;
            }
            else
            {
                // Check if the new property is defined by an extender
                var methodInfo = currentType.GetMethods(
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    .FirstOrDefault(m =>
                    {
                        var attr = (PropertyWithContextAttribute?)Attribute.GetCustomAttribute(m, typeof(PropertyWithContextAttribute));
                        return attr != null && attr.PropertyName.Equals(part, StringComparison.OrdinalIgnoreCase);
                    });
                if (methodInfo != null)
                {
                    member = Expression.Call(body, methodInfo, serviceProvider);
                    currentType = methodInfo.ReturnType;
                }
                else
                {
                    throw new Exception($"Unknown property {symbol}");
                }
            }

            // Each step is guarded: if the previous value is null, the step yields null for class
            // types or the default value otherwise, e.g. 0 for an int, so "Frame.X" on a non-frame
            // event gives null or default instead of throwing. A value-type parent is never null.
            body = body.Type.IsValueType ? member : Expression.Condition(
                Expression.ReferenceNotEqual(body, Expression.Constant(null)),
                member,
                currentType.IsClass ? Expression.Constant(null, currentType) : Expression.Constant(Activator.CreateInstance(currentType)),
                currentType
            );
        }
        
        // The final type lets Parse decide whether the result must be boxed to object.
        return (body, currentType);
    }
}
