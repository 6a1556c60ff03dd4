// Stand-in for Dahomey.Json's SetupExtensions and GetDiscriminatorConventionRegistry on System.Text.Json options.
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Dahomey.Json.Serialization.Conventions;
using Dahomey.Json.Serialization.Converters;

namespace Dahomey.Json;

public static class JsonSerializerOptionsExtensions
{
    /// <summary>
    /// Adds discriminator polymorphism and honours [DefaultValue] and ShouldSerializeXxx() when writing.
    /// </summary>
    public static JsonSerializerOptions SetupExtensions(this JsonSerializerOptions options)
    {
        if (options.Converters.OfType<DiscriminatorConverterFactory>().Any())
            return options;
        options.Converters.Add(new DiscriminatorConverterFactory(new DiscriminatorConventionRegistry(options)));
        options.TypeInfoResolver = (options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
            .WithAddedModifier(ApplyShouldSerialize);
        return options;
    }

    public static DiscriminatorConventionRegistry GetDiscriminatorConventionRegistry(this JsonSerializerOptions options) =>
        options.Converters.OfType<DiscriminatorConverterFactory>().FirstOrDefault()?.Registry
        ?? throw new InvalidOperationException("SetupExtensions has not been called on these options.");

    private static void ApplyShouldSerialize(JsonTypeInfo typeInfo)
    {
        if (typeInfo.Kind != JsonTypeInfoKind.Object)
            return;
        var writeNulls = typeInfo.Options.DefaultIgnoreCondition == JsonIgnoreCondition.Never;
        foreach (var property in typeInfo.Properties)
        {
            if (property.AttributeProvider is not MemberInfo member)
                continue;
            var method = typeInfo.Type.GetMethod("ShouldSerialize" + member.Name, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
            if (method?.ReturnType != typeof(bool))
                method = null;
            var defaultValue = member.GetCustomAttribute<DefaultValueAttribute>();
            if (method == null && defaultValue == null)
                continue;
            property.ShouldSerialize = (obj, value) =>
                (value != null || writeNulls)
                && (defaultValue == null || !Equals(value, defaultValue.Value))
                && (method == null || (bool)method.Invoke(obj, null)!);
        }
    }
}
