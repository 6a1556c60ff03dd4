// Stand-in for Dahomey.Json's discriminator conventions and their registry.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dahomey.Json.Attributes;

namespace Dahomey.Json.Serialization.Conventions;

public interface IDiscriminatorConvention
{
    string MemberName { get; }
    void WriteDiscriminator(Utf8JsonWriter writer, object discriminator);
    object? ReadDiscriminator(JsonNode? node);
}

/// <summary>Writes the tag of type <typeparamref name="T"/> as the member <c>memberName</c>.</summary>
public sealed class DefaultDiscriminatorConvention<T>(JsonSerializerOptions options, string memberName = "$type")
    : IDiscriminatorConvention
{
    public string MemberName => memberName;

    public void WriteDiscriminator(Utf8JsonWriter writer, object discriminator)
    {
        writer.WritePropertyName(memberName);
        JsonSerializer.Serialize(writer, (T)discriminator, options);
    }

    public object? ReadDiscriminator(JsonNode? node) => node.Deserialize<T>(options);
}

public sealed class DiscriminatorConventionRegistry
{
    private readonly List<IDiscriminatorConvention> _conventions = new();
    private readonly Dictionary<Type, object> _discriminators = new();

    internal DiscriminatorConventionRegistry(JsonSerializerOptions options)
    {
        _conventions.Add(new DefaultDiscriminatorConvention<string>(options));
    }

    public void ClearConventions() => _conventions.Clear();

    public void RegisterConvention(IDiscriminatorConvention convention) => _conventions.Add(convention);

    public void RegisterType(Type type)
    {
        var attribute = type.GetCustomAttribute<JsonDiscriminatorAttribute>()
            ?? throw new ArgumentException($"{type} has no JsonDiscriminator attribute.", nameof(type));
        _discriminators[type] = attribute.Discriminator;
    }

    internal IDiscriminatorConvention Convention =>
        _conventions.LastOrDefault() ?? throw new InvalidOperationException("No discriminator convention is registered.");

    internal bool HasDerivedTypes(Type type) =>
        type.IsClass && type != typeof(object) && _discriminators.Keys.Any(t => t != type && type.IsAssignableFrom(t));

    internal object? GetDiscriminator(Type type) => _discriminators.GetValueOrDefault(type);

    internal Type? GetType(Type baseType, object? discriminator) =>
        _discriminators.FirstOrDefault(p => Equals(p.Value, discriminator) && baseType.IsAssignableFrom(p.Key)).Key;
}
