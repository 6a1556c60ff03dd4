// Stand-in for Dahomey.Json's polymorphic object converter: writes and reads the discriminator tag.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dahomey.Json.Serialization.Conventions;

namespace Dahomey.Json.Serialization.Converters;

/// <summary>Handles every class that has registered derived types.</summary>
internal sealed class DiscriminatorConverterFactory(DiscriminatorConventionRegistry registry) : JsonConverterFactory
{
    public DiscriminatorConventionRegistry Registry => registry;

    public override bool CanConvert(Type typeToConvert) => registry.HasDerivedTypes(typeToConvert);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(DiscriminatorConverter<>).MakeGenericType(typeToConvert), this)!;
}

internal sealed class DiscriminatorConverter<T>(DiscriminatorConverterFactory factory) : JsonConverter<T>
{
    private JsonSerializerOptions? _plainOptions;

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        var type = value!.GetType();
        var discriminator = factory.Registry.GetDiscriminator(type);
        if (discriminator == null && (type != typeof(T) || type.IsAbstract))
            throw new JsonException($"{type} is not registered for polymorphic serialization.");

        var element = JsonSerializer.SerializeToElement(value, type, ConcreteOptions(type, options));
        writer.WriteStartObject();
        if (discriminator != null)
            factory.Registry.Convention.WriteDiscriminator(writer, discriminator);
        foreach (var property in element.EnumerateObject())
            property.WriteTo(writer);
        writer.WriteEndObject();
    }

    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = options.PropertyNameCaseInsensitive };
        if (JsonNode.Parse(ref reader, nodeOptions) is not JsonObject obj)
            throw new JsonException($"Expected a JSON object for {typeToConvert}.");

        var type = typeToConvert;
        var convention = factory.Registry.Convention;
        if (obj.TryGetPropertyValue(convention.MemberName, out var tag))
        {
            obj.Remove(convention.MemberName);
            var discriminator = convention.ReadDiscriminator(tag);
            type = factory.Registry.GetType(typeToConvert, discriminator)
                ?? throw new JsonException($"Unknown {convention.MemberName} '{discriminator}' for {typeToConvert}.");
        }
        else if (type.IsAbstract)
        {
            throw new JsonException($"Missing {convention.MemberName} for abstract {typeToConvert}.");
        }

        return (T?)obj.Deserialize(type, ConcreteOptions(type, options));
    }

    // A type this factory handles itself is written through a copy of the options without it.
    private JsonSerializerOptions ConcreteOptions(Type type, JsonSerializerOptions options)
    {
        if (!factory.CanConvert(type))
            return options;
        if (_plainOptions == null)
        {
            var plain = new JsonSerializerOptions(options);
            plain.Converters.Remove(factory);
            _plainOptions = plain;
        }
        return _plainOptions;
    }
}
