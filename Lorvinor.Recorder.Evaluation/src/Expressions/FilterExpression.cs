/*
 * Compiles a filter text, such as "Frame.X = 5 && NOT Meta.Y", into a compiled predicate over
 * LoggerEvent and caches it under its exact text. Tokenize turns the text lazily into tokens that
 * carry line and column numbers. Parse pulls those tokens through one shared enumerator into a
 * recursive descent of Expr, OrExpr, AndExpr and ComparisonExpr, and each step leaves the
 * enumerator on the first token it did not consume. ComparisonExpr resolves dotted property paths
 * with ResolveSymbol, converts literal values with ConvertValue and builds bit sets for "[...]"
 * lists with the range helpers. Each distinct text is reduced and compiled once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Evaluation.Expressions;

/// <summary>
/// Has no instance state: the only state is the predicate cache and the reflected methods that the
/// generated expression trees call.
/// </summary>
public class FilterExpression
    {
        /// <summary>
        /// Maps an exact filter text to its compiled predicate. Keys are case- and
        /// whitespace-sensitive, so "a=1" and "a = 1" are compiled separately, and entries are only
        /// ever added.
        /// </summary>
        private static readonly Dictionary<string, Func<LoggerEvent, bool>> _cache = new();

        /// <summary>
        /// Static object.Equals(object, object), used for '=' on class-typed values other than
        /// string.
        /// </summary>
        private static readonly MethodInfo ObjectEquals = typeof (object).GetMethod("Equals", BindingFlags.Static | BindingFlags.Public, null, new Type[2]
        {
          typeof (object),
          typeof (object)
        }, null);
        /// <summary>
        /// ToString supplies the input text for the '~' and '!~' regex operators.
        /// </summary>
        private static readonly MethodInfo ObjectToString = typeof (object).GetMethod("ToString", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        /// <summary>
        /// string.Equals(string, StringComparison), which is called with OrdinalIgnoreCase for '='
        /// and '!=' on strings.
        /// </summary>
        private static readonly MethodInfo StringEquals = typeof (string).GetMethod("Equals", BindingFlags.Instance | BindingFlags.Public, null, new Type[2]
        {
          typeof (string),
          typeof (StringComparison)
        }, null);
        /// <summary>
        /// Regex.IsMatch(input, pattern, options). The pattern comes from the filter text and is
        /// matched with IgnoreCase.
        /// </summary>
        private static readonly MethodInfo RegexIsMatch = typeof (Regex).GetMethod("IsMatch", BindingFlags.Static | BindingFlags.Public, null, new Type[3]
        {
          typeof (string),
          typeof (string),
          typeof (RegexOptions)
        }, null);
        /// <summary>
        /// Points at Contains below, which backs the '?' and '!?' operators.
        /// </summary>
        private static readonly MethodInfo ContainsMethod = typeof(FilterExpression).GetMethod(nameof(Contains), BindingFlags.Static | BindingFlags.Public, null, new Type[2]
        {
          typeof (object),
          typeof (string)
        }, null);
        /// <summary>
        /// BitArray.Get(int), called on the constant set built from a "[...]" list to test the left
        /// value for ':' and '!:'.
        /// </summary>
        private static readonly MethodInfo BitArrayGet = typeof (BitArray).GetMethod("Get", BindingFlags.Instance | BindingFlags.Public, null, [ typeof (int) ], null);
        private static readonly MethodInfo LoggerEventFormat = typeof (LoggerEvent).GetMethod("Format", BindingFlags.Instance | BindingFlags.Public, null, new Type[3]
        {
          typeof (string),
          typeof (Func<string, string>),
          typeof(Recorder.Core.MetaData.IProjectInformation)
        }, null);

        /// <summary>
        /// Tests case-insensitively, under the current culture, whether a value contains text. A
        /// string is matched by substring, a sequence of strings by a whole-element match, and
        /// anything else by a substring of its ToString. For example "Hello" contains "ELL", but a
        /// list holding only "Hello" does not contain "ell".
        /// </summary>
        public static bool Contains(object left, string right)
        {
          // A null left side never contains anything, so '?' gives false and '!?' gives true.
          if (left == null)
            return false;
          string text = left as string;
          if (text != null)
            return text.IndexOf(right, StringComparison.CurrentCultureIgnoreCase) >= 0;
          // Any list or array of strings lands here, including the IReadOnlyList<string> values
          // that ComparisonExpr passes through unconverted.
          IEnumerable<string> strings = left as IEnumerable<string>;
          if (strings != null)
            return strings.Any(s => s.Equals(right, StringComparison.CurrentCultureIgnoreCase));
          // A null result from ToString is treated as empty text.
          return (left.ToString() ?? "").IndexOf(right, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the cached predicate for this text, or builds one. The tokens are parsed into an
        /// expression tree over a single LoggerEvent parameter "e", which is then compiled. Parse
        /// errors surface as exceptions that carry the line and column of the offending token.
        /// </summary>
        public static Func<LoggerEvent, bool> Parse(string expression)
        {
          Func<LoggerEvent, bool> func;
          // Only a cache miss pays for tokenizing, parsing and compiling.
          if (!_cache.TryGetValue(expression, out func))
          {
            // Tokenize is a lazy iterator, so characters are scanned only as the parser advances,
            // and an invalid character throws at the point the parser reaches it.
            using (IEnumerator<Token> enumerator = Tokenize(expression).GetEnumerator())
            {
              // If the first token is End, func stays null. This happens for empty text, text with
              // only whitespace or text with only comments, and that null is cached and returned.
              if (enumerator.MoveNext() && enumerator.Current.Type != TokenType.End)
              {
                ParameterExpression parameter = Expression.Parameter(typeof (LoggerEvent), "e");
                // Expr consumes the whole top-level expression and leaves Current on the first
                // token it could not use.
                Expression exprBody = Expr(enumerator, parameter);
                // A leftover token, such as the ')' in "a = 1)", is reported here because the
                // grammar stops without consuming it.
                if (enumerator.Current.Type != TokenType.End)
                  throw new Exception(string.Format("Unexpected '{0}' in line {1}, column {2}", enumerator.Current.Value, enumerator.Current.Line, enumerator.Current.Column));
                // Reduces any reducible nodes down to standard nodes before compiling.
                while (exprBody.CanReduce)
                  exprBody = exprBody.Reduce();
                func = Expression.Lambda<Func<LoggerEvent, bool>>(exprBody, parameter).Compile();
              }
            }
            _cache[expression] = func;
          }
          return func;
        }

        /// <summary>
        /// Entry to the grammar for a full expression, and also for each parenthesised group. It
        /// rejects End up front, so "()" or "a = 1 &amp;&amp;" fails with a position instead of
        /// going deeper.
        /// </summary>
        private static Expression Expr(IEnumerator<Token> tokens, ParameterExpression parameter)
        {
          if (tokens.Current.Type == TokenType.End)
            throw new Exception(string.Format("Unexpected token {0} in line {1}, column {2}", tokens.Current.Type, tokens.Current.Line, tokens.Current.Column));
          return OrExpr(tokens, parameter);
        }

        /// <summary>
        /// Lowest precedence. It joins AndExpr operands left to right with short-circuit OR, so "a
        /// || b &amp;&amp; c" groups as "a || (b &amp;&amp; c)".
        /// </summary>
        private static Expression OrExpr(IEnumerator<Token> tokens, ParameterExpression parameter)
        {
          Expression left = AndExpr(tokens, parameter);
          while (tokens.Current.Type == TokenType.Or)
          {
            // Skips the Or token so that the next AndExpr starts on the token after it.
            tokens.MoveNext();
            left = Expression.OrElse(left, AndExpr(tokens, parameter));
          }
          return left;
        }

        /// <summary>
        /// Binds tighter than OR. It chains ComparisonExpr operands left to right with
        /// short-circuit AND, so a right operand is only evaluated when everything to its left is
        /// true.
        /// </summary>
        private static Expression AndExpr(IEnumerator<Token> tokens, ParameterExpression parameter)
        {
          Expression left = ComparisonExpr(tokens, parameter);
          while (tokens.Current.Type == TokenType.And)
          {
            tokens.MoveNext();
            left = Expression.AndAlso(left, ComparisonExpr(tokens, parameter));
          }
          return left;
        }

        /// <summary>
        /// Handles one operand with optional NOT prefixes: a '(' group, or a symbol. With NOT
        /// prefixes the symbol is a truth test, otherwise it takes an optional operator and value;
        /// a bare symbol is a truth test. Any NOT directly after '(' applies to the whole group, and
        /// only the parity of the count matters: "(!!x)" is the same as "(x)".
        /// </summary>
        private static Expression ComparisonExpr(
          IEnumerator<Token> tokens,
          ParameterExpression parameter)
        {
          // Counts the leading NOT prefixes; only the parity of the count is used later.
          int notCount = 0;
          while (tokens.Current.Type == TokenType.Not)
          {
            tokens.MoveNext();
            ++notCount;
          }
          if (tokens.Current.Type == TokenType.LParen)
          {
            tokens.MoveNext();
            while (tokens.Current.Type == TokenType.Not)
            {
              tokens.MoveNext();
              ++notCount;
            }
            // Recurses into the full grammar, so a group can hold its own ORs and ANDs.
            Expression group = Expr(tokens, parameter);
            if (tokens.Current.Type != TokenType.RParen)
              throw new Exception(string.Format("Missing ')' in line {0}, column {1}", tokens.Current.Line, tokens.Current.Column));
            tokens.MoveNext();
            // NOTs before the '(' and just after it are added together, so "!(!a)" is the same as
            // "(a)".
            return notCount % 2 == 1 ? Expression.IsFalse(group) : group;
          }
          // After any NOTs, only '(' or a symbol can start an operand; a number or string here is
          // an error.
          if (tokens.Current.Type != TokenType.Symbol)
            throw new Exception(string.Format("Unexpected token {0} in line {1}, column {2}", tokens.Current.Type, tokens.Current.Line, tokens.Current.Column));
          string symbol = tokens.Current.Value;
          tokens.MoveNext();
          // Resolves the dotted path against the event parameter. The tuple holds the access
          // expression and the declared type of the last segment.
          Tuple<Expression, Type> tuple = ResolveSymbol(symbol, parameter);
          if (tuple == null)
            throw new Exception(string.Format("Unknown symbol {0} in line {1}, column {2}", symbol, tokens.Current.Line, tokens.Current.Column));
          Expression left = tuple.Item1;
          Type type = tuple.Item2;
          // With NOT prefixes no operator is read.
          if (notCount == 0 && tokens.Current.Type == TokenType.CompareOp)
          {
            // op is one of the spellings Tokenize normalises to; for example "MATCH" arrives as
            // "~" and "==" arrives as "=".
            string op = tokens.Current.Value;
            tokens.MoveNext();
            // The value token is accepted whatever its type, and only its text is used. Numbers,
            // quoted strings and bare words all work as values, and a '[' starts a list.
            Token valueToken = tokens.Current;
            tokens.MoveNext();
            // For regex operators the left side is compared as text: its ToString, or null when it
            // is null. Because type becomes string here, the pattern below stays a plain string.
            if (op == "~" || op == "!~")
            {
              type = typeof (string);
              left = Expression.Condition(Expression.ReferenceNotEqual(left, Expression.Constant(null)), Expression.Call(left, ObjectToString), Expression.Constant(null, typeof (string)));
            }
            
            object constant;
            // A bracketed list such as "[1-5, 0x10]" becomes a 65536-bit set with one bit per
            // 16-bit value, and the comparison becomes a bit lookup.
            if (valueToken.Type == TokenType.LBracket)
            {
              BitArray bitArray = new BitArray(65536);
              // Items are read until ']'. The comma between items is optional, and each item is
              // either "from" or "from - to".
              while (tokens.Current.Type != TokenType.RBracket)
              {
                // Reaching End inside the list means the closing ']' is absent.
                if (tokens.Current.Type == TokenType.End)
                  throw new Exception(string.Format("Missing ']' in line {0}, column {1}", tokens.Current.Line, tokens.Current.Column));
                string fromString = tokens.Current.Value;
                tokens.MoveNext();
                string toString = null;
                if (tokens.Current.Type == TokenType.Minus)
                {
                  tokens.MoveNext();
                  toString = tokens.Current.Value;
                  tokens.MoveNext();
                }
                // How an item becomes bits depends on the left side's type;
                // AddUInt16RangeListToBitArray makes that choice.
                AddUInt16RangeListToBitArray(fromString, toString, type, bitArray);
                if (tokens.Current.Type == TokenType.Comma)
                  tokens.MoveNext();
              }
              // Consumes the ']' so that Current is the token after the list.
              tokens.MoveNext();
              constant = bitArray;
            }
            else
            {
              // A list of strings is compared against a single string with '?', so the value stays
              // a string instead of being converted to the list type.
              if (type == typeof (IReadOnlyList<string>) && (op == "?" || op == "!?"))
                constant = ConvertValue(valueToken.Value, typeof (string));
              else
                constant = ConvertValue(valueToken.Value, type);
            }
            // The converted value is baked into the tree as a constant, so conversion errors are
            // raised while parsing and not while events are filtered.
            ConstantExpression right = Expression.Constant(constant);
            Expression expression;
            switch (op)
            {
              case "!=":
              case "=":
                // Strings compare ordinally, ignoring case, and only when the left side is
                // non-null. So null = "x" is false and null != "x" is true.
                if (type == typeof (string))
                {
                  expression = Expression.AndAlso(Expression.ReferenceNotEqual(left, Expression.Constant(null)), Expression.Call(left, StringEquals, right, Expression.Constant(StringComparison.OrdinalIgnoreCase)));
                }
                else if (type.IsClass)
                {
                  // Static object.Equals returns false when exactly one side is null and otherwise
                  // defers to the left value's Equals.
                  expression = Expression.Call(ObjectEquals, left, right);
                }
                else 
                {
                  // Value types use an equality node on the left side and the constant produced by
                  // ConvertValue.
                  expression = Expression.Equal(left, right);
                }
                // '!=' negates the same test that was built for '='.
                if (op == "!=")
                {
                  expression = Expression.IsFalse(expression);
                  break;
                }
                break;
              case ">":
                // Relational operators need a type that expression trees can order, such as
                // numbers, DateTime or TimeSpan; otherwise building the node throws while parsing.
                expression = Expression.GreaterThan(left, right);
                break;
              case ">=":
                expression = Expression.GreaterThanOrEqual(left, right);
                break;
              case "<":
                expression = Expression.LessThan(left, right);
                break;
              case "<=":
                expression = Expression.LessThanOrEqual(left, right);
                break;
              case "!~":
              case "~":
                // A null left side makes '~' false and, through the negation, '!~' true. The
                // pattern is a regular expression matched case-insensitively anywhere in the text.
                expression = Expression.AndAlso(Expression.ReferenceNotEqual(left, Expression.Constant(null)), Expression.Call(RegexIsMatch, left, right, Expression.Constant(RegexOptions.IgnoreCase)));
                if (op == "!~")
                {
                  expression = Expression.IsFalse(expression);
                  break;
                }
                break;
              case "!?":
              case "?":
                // Handle .NET lists
                expression = Expression.Call(ContainsMethod, left, right);
                if (op == "!?") expression = Expression.IsFalse(expression);
                break;
              case "!:":
              case ":":
                // The left value is converted explicitly to ushort and then to int, as Get
                // expects, so the left type must be convertible to ushort. For example 0x1203
                // tests bit 4611.
                expression = Expression.Call(right, BitArrayGet, Expression.Convert(Expression.Convert(left, typeof (ushort)), typeof (int)));
                if (op == "!:")
                {
                  expression = Expression.IsFalse(expression);
                  break;
                }
                break;
              default:
                // Reached only for an operator string that Tokenize does not produce.
                throw new ArgumentOutOfRangeException();
            }
            // A class-typed left side is null on events of another kind (e.g. Frame.* on a meta
            // event): relational operators and ':' then give false and '!:' true, as '=' and '!=' do.
            if (type.IsClass && op is ">" or ">=" or "<" or "<=" or ":" or "!:")
              expression = Expression.Condition(Expression.ReferenceNotEqual(left, Expression.Constant(null)), expression, Expression.Constant(op == "!:"));
            // The comparison nodes above normally yield bool and return here.
            if (expression.Type == typeof (bool))
              return expression;
            // A boxed result counts as false when it is null and is otherwise unboxed to bool.
            if (expression.Type.IsClass)
              return Expression.Condition(Expression.ReferenceNotEqual(expression, Expression.Constant(null)), Expression.Unbox(expression, typeof (bool)), Expression.Constant(false), typeof (bool));
            // Any other value-typed result is converted to bool.
            return Expression.Convert(expression, typeof (bool));
          }

          // With no operator, a value type tests for "not its default", for example non-zero or
          // true, and a reference type tests for "not null". An odd count of NOTs inverts it.
          Expression test = left.Type.IsValueType ? Expression.NotEqual(left, Expression.Constant(Activator.CreateInstance(left.Type))) : Expression.ReferenceNotEqual(left, Expression.Constant(null));
          return notCount % 2 == 1 ? Expression.IsFalse(test) : test;
        }

        /// <summary>
        /// Walks a dotted path such as "Frame.X" one segment at a time, starting from the event
        /// parameter, and returns the access expression with the type reached. A segment may narrow
        /// the event to a subtype; every other segment is a case-insensitive public instance
        /// property of the current type.
        /// </summary>
        private static Tuple<Expression, Type> ResolveSymbol(string symbol, ParameterExpression parameter)
        {
          // expression and type advance together, and type is always the static type of
          // expression.
          Expression expression = parameter;
          Type type = typeof (LoggerEvent);
          foreach (string part in symbol.Split('.'))
          {
            // Narrowing happens only while the current type is LoggerEvent, normally at the first
            // segment. TypeAs yields null for events of another kind, and the guard below turns
            // that null into null or default values further along.
            if (type == typeof (LoggerEvent) && part.Equals("Frame", StringComparison.OrdinalIgnoreCase))
            {
              expression = Expression.TypeAs(parameter, typeof (FrameEvent));
              type = typeof (FrameEvent);
            }
            else if (type == typeof (LoggerEvent) && part.Equals("Meta", StringComparison.OrdinalIgnoreCase))
            {
              expression = Expression.TypeAs(parameter, typeof (MetaEvent));
              type = typeof (MetaEvent);
            }
            else if (type == typeof (LoggerEvent) && part.Equals("Busload", StringComparison.OrdinalIgnoreCase))
            {
              expression = Expression.TypeAs(parameter, typeof (BusloadEvent));
              type = typeof (BusloadEvent);
            }
            else
            {
              // Names match case-insensitively, so "frame.x" and "Frame.X" resolve to the same
              // property.
              PropertyInfo property = type.GetProperty(part, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
              MemberExpression memberExpression;
              if(property != null)
              {
                memberExpression = Expression.Property(expression, property);
                type = property.PropertyType;
              }
              else
              {
                // An unknown name throws here with the whole path, before any property is
                // accessed.
                throw new Exception("Unknown property " + symbol);
              }

              // Each step is guarded. A null parent gives null for reference types, or the default
              // value, such as 0, for value types, instead of throwing. So "Frame.X = 0" can be
              // true for events that are not frames. A value-type parent is never null.
              expression = expression.Type.IsValueType ? memberExpression : Expression.Condition(Expression.ReferenceNotEqual(expression, Expression.Constant(null)), memberExpression, type.IsClass || type.IsInterface ? Expression.Constant(null, type) : Expression.Constant(Activator.CreateInstance(type)), type);
            }
          }
          // For a bare "Frame" the result is the TypeAs cast itself, so "Frame" alone is true only
          // for frame events.
          return Tuple.Create(expression, type);
        }

        /// <summary>
        /// Turns a literal from the filter text into a value of the left side's type. A "0x" prefix
        /// is read as hexadecimal for byte, ushort, addresses and enums; other types fall back to
        /// Convert.ChangeType.
        /// </summary>
        private static object ConvertValue(string value, Type valueType)
        {
          object val;
          try
          {
            // DateTime and TimeSpan are parsed with the current culture's formats.
            if (valueType == typeof (DateTime))
              val = DateTime.Parse(value);
            else if (valueType == typeof (TimeSpan))
              val = TimeSpan.Parse(value);
            else if (valueType == typeof (byte))
            {
              // For example "0x1F" gives 31, while "31" without the prefix goes through
              // Convert.ChangeType.
              val = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? byte.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier) : Convert.ChangeType(value, valueType);
            }
            else if (valueType == typeof (ushort))
            {
              val = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? ushort.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier) : Convert.ChangeType(value, valueType);
            }
            else if (valueType == typeof (IndividualAddress))
            {
              // A hex literal is taken as the raw 16-bit value; otherwise the address notation is
              // tried through AddressConverter.
              if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                val = new IndividualAddress(ushort.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier));
              else if (Core.Utilities.AddressConverter.TryParseAsIndividualAddress(value, out var individual))
                val = new IndividualAddress(individual);
              else
                val = Convert.ChangeType(value, valueType);
            }
            else if (valueType == typeof (KnxAddress))
            {
              // A hex literal here yields an IndividualAddress. Otherwise group notation is tried
              // before individual notation, so text valid in both is read as a group address.
              if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                val = new IndividualAddress(ushort.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier));
              else if (Core.Utilities.AddressConverter.TryParseAsGroupAddress(value, out var address))
                val = new GroupAddress(address);
              else if (Core.Utilities.AddressConverter.TryParseAsIndividualAddress(value, out address))
                val = new IndividualAddress(address);
              else
                val = Convert.ChangeType(value, valueType);
            }
            else if (valueType == typeof (SerialNumber) && Core.Utilities.AddressConverter.TryParseAsSerialNumber(value, out var serial))
            {
              // Reached only when TryParseAsSerialNumber succeeds; any other text falls through to
              // Convert.ChangeType at the end.
              val = serial;
            }
            else if (valueType.IsEnum)
            {
              // Enums accept a hex number, a decimal number or a member name matched ignoring
              // case; "0x2" and "2" both give the member whose value is 2. Only the first
              // character decides whether the text is a number or a name.
              if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                val = Enum.ToObject(valueType, Convert.ChangeType(int.Parse(value.Substring(2), NumberStyles.AllowHexSpecifier), Enum.GetUnderlyingType(valueType)));
              else if (char.IsDigit(value[0]))
                val = Enum.ToObject(valueType, Convert.ChangeType(value, Enum.GetUnderlyingType(valueType)));
              else
                val = Enum.Parse(valueType, value, true);
            }
            else if (valueType == typeof (byte[]))
            {
              // Reads pairs of hex digits, so "0A1B" gives { 0x0A, 0x1B }, and an odd trailing
              // digit is ignored.
              int length = value.Length / 2;
              byte[] bytes = new byte[length];
              for (int i = 0; i < length; ++i)
                bytes[i] = Convert.ToByte(value.Substring(2 * i, 2), 16);
              val = bytes;
            }
            else
              val = Convert.ChangeType(value, valueType);
          }
          catch (FormatException ex)
          {
            // Writes the original exception to the console, then throws one naming the text and
            // the target type. Only FormatException is rewrapped; other conversion errors, such as
            // overflow, pass through unchanged.
            Console.WriteLine(ex);
            throw new FormatException(string.Format("Cannot convert \"{0}\" to {1}", value, valueType));
          }
          return val;
        }

        /// <summary>
        /// Sets every index from "from" to "to" inclusive. Reversed bounds are swapped, so "10-5"
        /// covers 5 to 10.
        /// </summary>
        private static void SetRange(BitArray bitArray, ushort from, ushort to, bool value)
        {
          if (to < from)
          {
            ushort num = to;
            to = from;
            from = num;
          }
          // The counter is an int so that a range ending at 65535 can stop; a ushort counter would
          // wrap to 0.
          for (int index = from; index <= to; ++index)
            bitArray.Set(index, value);
        }

        /// <summary>
        /// With a full mask, sets one bit. Otherwise sets every 16-bit value that agrees with index
        /// on the mask's bits, which is how wildcard addresses are expanded.
        /// </summary>
        private static void SetWithMask(BitArray bitArray, ushort index, ushort mask, bool value)
        {
          if (mask == ushort.MaxValue)
          {
            bitArray.Set(index, value);
          }
          else
          {
            // For example mask 0xFF00 with index 0x1234 keeps 0x1200, and the loop then sets the
            // 256 values 0x1200 to 0x12FF.
            index &= mask;
            // The counter is an int for the same reason as in SetRange, and each masked call scans
            // all 65536 candidates.
            for (int candidate = 0; candidate <= ushort.MaxValue; ++candidate)
            {
              if ((candidate & mask) == index)
                bitArray.Set(candidate, value);
            }
          }
        }

        /// <summary>
        /// Applies SetWithMask to every index in the range after swapping reversed bounds, so a
        /// masked range repeats the full scan once per index.
        /// </summary>
        private static void SetRangeWithMask(
          BitArray bitArray,
          ushort from,
          ushort to,
          ushort mask,
          bool value)
        {
          if (to < from)
          {
            ushort num = to;
            to = from;
            from = num;
          }
          for (int index = from; index <= to; ++index)
            SetWithMask(bitArray, (ushort) index, mask, value);
        }

        /// <summary>
        /// Adds one list item, either a single value or "from - to", to the bit set. The left
        /// side's type picks how the item is parsed: ushort numbers, addresses with optional
        /// wildcards, or enum values. Items for any other type set nothing.
        /// </summary>
        private static void AddUInt16RangeListToBitArray(
          string fromString,
          string toString,
          Type valueType,
          BitArray bitArray)
        {
          if (valueType == typeof (ushort))
          {
            ushort from = (ushort) ConvertValue(fromString, valueType);
            bitArray.Set(from, true);
            if (toString != null)
            {
              ushort to = (ushort) ConvertValue(toString, valueType);
              SetRange(bitArray, from, to, true);
            }
            else
              bitArray.Set(from, true);
          }
          else
          {
            // Addresses may be hex, group notation (only for KnxAddress), individual notation or a
            // plain value. The wildcard parsers also return a mask of the bits that must match.
            if ((valueType == typeof (IndividualAddress) || valueType == typeof (KnxAddress)))
            {
              ushort mask;
              ushort address;
              try
              {
                if (fromString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                  address = ushort.Parse(fromString.Substring(2), NumberStyles.AllowHexSpecifier);
                  // A hex literal names exactly one value, so all 16 bits must match.
                  mask = ushort.MaxValue;
                }
                else if (valueType == typeof (KnxAddress) &&
                         Core.Utilities.AddressConverter.TryParseAsGroupAddressWithWildcards(fromString, out address, out mask))
                {
                  // address and mask is valid
                }
                else if (Core.Utilities.AddressConverter.TryParseAsIndividualAddressWithWildcards(fromString, out address, out mask))
                {
                  // address and mask is valid
                }
                else
                {
                  // A plain value is also an exact match on all 16 bits.
                  address = (ushort) Convert.ChangeType(fromString, valueType);
                  mask = ushort.MaxValue;
                }
              }
              catch (FormatException ex)
              {
                Console.WriteLine(ex);
                throw new FormatException(string.Format("Cannot convert \"{0}\" to {1}", fromString, valueType));
              }
              if (toString != null)
              {
                ushort to;
                ushort mask2;
                try
                {
                  if (toString.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                  {
                    to = ushort.Parse(toString.Substring(2), NumberStyles.AllowHexSpecifier);
                    mask2 = ushort.MaxValue;
                  }
                  else if (valueType == typeof (KnxAddress) &&
                           Core.Utilities.AddressConverter.TryParseAsGroupAddressWithWildcards(toString, out to, out mask2))
                  {
                    // range goes up to this group address
                  }
                  else if (Core.Utilities.AddressConverter.TryParseAsIndividualAddressWithWildcards(toString, out to, out mask2))
                  {
                    // range goes upto to this individual address
                  }
                  else
                  {
                    to = (ushort) Convert.ChangeType(toString, valueType);
                    mask2 = ushort.MaxValue;
                  }
                }
                catch (FormatException ex)
                {
                  Console.WriteLine(ex);
                  throw new FormatException(string.Format("Cannot convert \"{0}\" to {1}", toString, valueType));
                }
                // The two masks are combined with AND, so a bit that is a wildcard at either end
                // is a wildcard across the whole range.
                SetRangeWithMask(bitArray, address, to, (ushort) (mask & mask2), true);
              }
              else
                SetWithMask(bitArray, address, mask, true);
            }
            else
            {
              // Other types contribute no bits and leave the set unchanged.
              if (!valueType.IsEnum)
                return;
              // Enum items accept names or numbers through ConvertValue and are stored by their
              // numeric value.
              ushort from = (ushort) Convert.ToInt32(ConvertValue(fromString, valueType));
              if (toString != null)
              {
                ushort to = (ushort) Convert.ToInt32(ConvertValue(toString, valueType));
                SetRange(bitArray, from, to, true);
              }
              else
                bitArray.Set(from, true);
            }
          }
        }

        /// <summary>
        /// Splits the text lazily into tokens, each stamped with the line and column where it
        /// starts, and always finishes with an End token. Keywords, doubled symbols and operator
        /// words are normalised here, so the parser sees one spelling per operator.
        /// </summary>
        private static IEnumerable<Token> Tokenize(string expression)
        {
          int offset = 0;
          int line = 1;
          int column = 1;
          while (offset < expression.Length)
          {
            char c = expression[offset];
            switch (c)
            {
              // A newline starts a new line at column 1. Any other whitespace, including '\r' and
              // tabs, advances the column by one.
              case '\n':
                ++offset;
                ++line;
                column = 1;
                continue;
              default:
                if (char.IsWhiteSpace(c))
                {
                  ++offset;
                  ++column;
                  continue;
                }
                // Numbers start with a digit or '*' and continue over hex digits, 'x', '.', '/'
                // and '*', so "0x1F", "1/2/3" and "1.*.*" are each one Number token. '-' is not
                // included, so "1-5" splits into a range. Text such as "AB" starts with a letter
                // and becomes a symbol.
                if (char.IsDigit(c) || c == '*')
                {
                  int length;
                  for (length = 1; offset + length < expression.Length && (char.IsAsciiHexDigit(expression[offset + length]) || expression[offset + length] == 'x' || expression[offset + length] == 'X' || expression[offset + length] == '.' || expression[offset + length] == '/' || expression[offset + length] == '*'); ++length) { }
                  yield return new Token(TokenType.Number, expression.Substring(offset, length), line, column);
                  offset += length;
                  column += length;
                }
                else if (c == '/' && offset + 1 < expression.Length && expression[offset + 1] == '/')
                {
                  int index;
                  // A "//" comment skips everything up to the newline, which the '\n' case counts.
                  for (index = 2; offset + index < expression.Length && expression[offset + index] != '\n'; ++index) { }
                  offset += index;
                  column += index;
                }
                else if (c == '/' && offset + 1 < expression.Length && expression[offset + 1] == '*')
                {
                  int index;
                  for (index = 2; offset + index + 1 < expression.Length && (expression[offset + index] != '*' || expression[offset + index + 1] != '/'); ++index) { }
                  offset += index + 2;
                  column += index + 2;
                }
                else if (c == '"' || c == '\'')
                {
                  // A quoted value ends at the next occurrence of its own quote character and has
                  // no escapes; the token value excludes the quotes.
                  int length;
                  for (length = 1; offset + length < expression.Length && expression[offset + length] != c; ++length) { }
                  yield return new Token(TokenType.String, expression.Substring(offset + 1, length - 1), line, column);
                  offset += length + 1;
                  column += length + 1;
                }
                else if (c == '(')
                {
                  yield return new Token(TokenType.LParen, "(", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == ')')
                {
                  yield return new Token(TokenType.RParen, ")", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '[')
                {
                  yield return new Token(TokenType.LBracket, "[", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == ']')
                {
                  yield return new Token(TokenType.RBracket, "]", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == ',')
                {
                  yield return new Token(TokenType.Comma, ",", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '-')
                {
                  // '-' serves only as the range separator inside lists and does not make negative
                  // numbers.
                  yield return new Token(TokenType.Minus, "-", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '=')
                {
                  // "=" and "==" both give the "=" operator.
                  if (expression[offset + 1] == '=')
                  {
                    ++offset;
                    ++column;
                  }
                  yield return new Token(TokenType.CompareOp, "=", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '!')
                {
                  // '!' followed directly by '=', '~', '?' or ':' is the negated form of that
                  // operator; otherwise it is a NOT prefix.
                  if (expression[offset + 1] == '=')
                  {
                    yield return new Token(TokenType.CompareOp, "!=", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else if (expression[offset + 1] == '~')
                  {
                    yield return new Token(TokenType.CompareOp, "!~", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else if (expression[offset + 1] == '?')
                  {
                    yield return new Token(TokenType.CompareOp, "!?", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else if (expression[offset + 1] == ':')
                  {
                    yield return new Token(TokenType.CompareOp, "!:", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else
                  {
                    yield return new Token(TokenType.Not, "!", line, column);
                    ++offset;
                    ++column;
                  }
                }
                else if (c == '>')
                {
                  if (expression[offset + 1] == '=')
                  {
                    yield return new Token(TokenType.CompareOp, ">=", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else
                  {
                    yield return new Token(TokenType.CompareOp, ">", line, column);
                    ++offset;
                    ++column;
                  }
                }
                else if (c == '<')
                {
                  if (expression[offset + 1] == '=')
                  {
                    yield return new Token(TokenType.CompareOp, "<=", line, column);
                    offset += 2;
                    column += 2;
                  }
                  else
                  {
                    yield return new Token(TokenType.CompareOp, "<", line, column);
                    ++offset;
                    ++column;
                  }
                }
                else if (c == '~')
                {
                  yield return new Token(TokenType.CompareOp, "~", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '?')
                {
                 yield return new Token(TokenType.CompareOp, "?", line, column);
                 ++offset;
                 ++column;
                }
                else if (c == ':')
                {
                  yield return new Token(TokenType.CompareOp, ":", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '&')
                {
                  // "&" and "&&" both give And, and "|" and "||" below both give Or.
                  if (expression[offset + 1] == '&')
                  {
                    ++offset;
                    ++column;
                  }
                  yield return new Token(TokenType.And, "&&", line, column);
                  ++offset;
                  ++column;
                }
                else if (c == '|')
                {
                  if (expression[offset + 1] == '|')
                  {
                    ++offset;
                    ++column;
                  }
                  yield return new Token(TokenType.Or, "||", line, column);
                  ++offset;
                  ++column;
                }
                else
                {
                  // Symbols start with a letter and continue over letters, digits and '.', so
                  // "Frame.X" is one token. The words AND, OR, NOT, MATCH, IN and CONTAINS are
                  // matched ignoring case and mapped to the same tokens as their symbolic forms.
                  if (!char.IsLetter(c))
                    throw new Exception(string.Format("Invalid character {0} in line {1}, column {2}", c, line, column));
                  int length;
                  for (length = 1; offset + length < expression.Length && (char.IsLetterOrDigit(expression[offset + length]) || expression[offset + length] == '.'); ++length) { }
                  string word = expression.Substring(offset, length);
                  if (word.Equals("AND", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.And, word, line, column);
                  else if (word.Equals("OR", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.Or, word, line, column);
                  else if (word.Equals("NOT", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.Not, word, line, column);
                  else if (word.Equals("MATCH", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.CompareOp, "~", line, column);
                  else if (word.Equals("IN", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.CompareOp, ":", line, column);
                  else if (word.Equals("CONTAINS", StringComparison.OrdinalIgnoreCase))
                    yield return new Token(TokenType.CompareOp, "?", line, column);
                  else
                  {
                    yield return new Token(TokenType.Symbol, word, line, column);
                  }
                  offset += length;
                  column += length;
                }
                break;
            }
          }
          // The End token carries the position after the last character, which error messages
          // about an unexpected end use.
          yield return new Token(TokenType.End, "", line, column);
        }

        /// <summary>
        /// Token kinds. CompareOp covers every comparison operator, and the operators are told
        /// apart by Value.
        /// </summary>
        private enum TokenType
        {
          LParen,
          RParen,
          LBracket,
          RBracket,
          Comma,
          Minus,
          And,
          Or,
          Not,
          Symbol,
          Number,
          String,
          CompareOp,
          End
        }

        /// <summary>
        /// An immutable token holding its text and the 1-based line and column where it starts.
        /// </summary>
        private class Token
        {
          private readonly TokenType _type;
          private readonly string _value;
          private readonly int _line;
          private readonly int _column;

          public Token(TokenType type, string value, int line, int column)
          {
            this._type = type;
            this._value = value;
            this._line = line;
            this._column = column;
          }

          public TokenType Type => this._type;

          public string Value => this._value;

          public int Line => this._line;

          public int Column => this._column;
        }
    }
