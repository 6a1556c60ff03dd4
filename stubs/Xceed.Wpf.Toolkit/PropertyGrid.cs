// Stand-in for the Xceed WPF toolkit's PropertyGrid (served by no registry): an empty control that edits nothing.
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit.PropertyGrid;

public class PropertyGrid : Control
{
    // The stand-in edits no property, so it never raises this.
    public event EventHandler<PropertyValueChangedEventArgs>? PropertyValueChanged { add { } remove { } }
}

public class PropertyValueChangedEventArgs : EventArgs;
