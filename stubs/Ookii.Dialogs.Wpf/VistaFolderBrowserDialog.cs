// Stand-in for the Ookii WPF folder dialog (served by no registry), built on WPF's own OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    // The system folder picker always lets the user make a new folder.
    public bool ShowNewFolderButton { get; set; } = true;

    public Environment.SpecialFolder RootFolder { get; set; }

    public string SelectedPath { get; set; } = "";

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = string.IsNullOrEmpty(SelectedPath) ? Environment.GetFolderPath(RootFolder) : SelectedPath,
        };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }
        SelectedPath = dialog.FolderName;
        return true;
    }
}
