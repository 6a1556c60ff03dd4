// Stand-in for the DotNetProjects input toolkit's AutoCompleteBox (served by no registry): an editable ComboBox,
// which brings Text, ItemsSource and IsDropDownOpen and completes typed text from its items.
namespace System.Windows.Controls;

public class AutoCompleteBox : ComboBox
{
    public AutoCompleteBox()
    {
        IsEditable = true;
    }
}
