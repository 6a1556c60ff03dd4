// Stand-in for the Xceed WPF toolkit's PropertyGrid (served by no registry): an empty control that edits nothing.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit.PropertyGrid;

public class PropertyGrid : Control
{
    public static readonly DependencyProperty SelectedObjectProperty =
        DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGrid));

    // The object whose properties the grid shows.
    public object? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    // The stand-in edits no property, so it never raises this.
    public event EventHandler<PropertyValueChangedEventArgs>? PropertyValueChanged { add { } remove { } }
}

public class PropertyValueChangedEventArgs : EventArgs;
