// Buttons of the panels' tool bars.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    public class ToolbarButton : Button;

    public class ToolbarToggleButton : ToggleButton;
}
