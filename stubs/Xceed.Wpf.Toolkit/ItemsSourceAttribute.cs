// Stand-in for the Xceed WPF toolkit's PropertyGrid item-source attribute types (served by no registry).
namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ItemsSourceAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}

public interface IItemsSource
{
    ItemCollection GetValues();
}

public sealed record Item(object Value, string DisplayName);

public class ItemCollection : List<Item>
{
    public void Add(object value, string displayName) => Add(new Item(value, displayName));
}
