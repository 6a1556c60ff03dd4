// Stand-in for Dahomey.Json's JsonDiscriminatorAttribute: the tag that names a polymorphic type in JSON.
namespace Dahomey.Json.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
public sealed class JsonDiscriminatorAttribute(object discriminator) : Attribute
{
    public object Discriminator { get; } = discriminator;
}
