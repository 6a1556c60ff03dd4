// Stand-in for the Xceed WPF toolkit's WatermarkTextBox (served by no registry): a plain TextBox.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]

namespace Xceed.Wpf.Toolkit;

public class WatermarkTextBox : TextBox;
