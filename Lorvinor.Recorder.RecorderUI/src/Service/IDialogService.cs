using Lorvinor.Recorder.RecorderUI.ViewModel;
using System;
using System.Windows;

namespace Lorvinor.Recorder.RecorderUI.Service {
  /// <summary>
  /// Service for showing messages, errors or dialog boxes
  /// </summary>
  public interface IDialogService {

    /// <summary>
    /// Show a dialog (a window)
    /// </summary>
    bool? ShowDialog(Object viewModel, Type dialogType);

    /// <summary>
    /// Shows a message box dialog
    /// </summary>
    MessageBoxResult ShowMessageBox(String message, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult);

    /// <summary>
    /// Show an "Open File" dialog
    /// </summary>
    string ShowOpenFileDialog(String filter, String defaultExt);

    /// <summary>
    /// Show an "Open File" dialog in multi-select mode
    /// </summary>
    string[] ShowOpenFilesDialog(String filter, String defaultExt);

    /// <summary>
    /// Shows a "Save File" dialog
    /// </summary>
    string ShowSaveFileDialog(String filter, String defaultName);

    /// <summary>
    /// Show a folder browser dialog
    /// </summary>
    string ShowFolderBrowserDialog(String selectedFolder);
  }
}
