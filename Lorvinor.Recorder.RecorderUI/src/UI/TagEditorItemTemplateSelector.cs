/*
 * Picks the tag editor's item template by the item's runtime type. The template is looked up by
 * key from the container upwards, so the keys in TagEditorControl's resources are found.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lorvinor.Recorder.RecorderUI.UI {
    /// <summary>
    /// DataTemplateSelector used by the TagEditorControl to select DataTemplate depending on which type of item is used
    /// for the inner ItemsControl in the TagEditorControl UserControl.
    /// </summary>
    public class TagEditorItemTemplateSelector : DataTemplateSelector {
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            FrameworkElement element = container as FrameworkElement;
            if (element != null && item is TagEditorControl.Item) {
                // NewItem derives from Item, so it must be tested first, or the editor slot would
                // get the chip template.
                if (item is TagEditorControl.NewItem) {
                    return element.FindResource("CreateTagDataTemplate") as DataTemplate;
                }
                else {
                    return element.FindResource("TagDataTemplate") as DataTemplate;
                }
            }
            // Null for any other item lets WPF fall back to its default presentation.
            return null;
        }
    }
}
