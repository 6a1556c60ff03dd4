/*
 * Handles the conversion panel's view events: it accepts dropped files, fills the target folder
 * and file boxes from system dialogs, and relays connection-string edits. Dropped paths and
 * property changes go straight to the ConvertPanelViewModel in DataContext. Dialog results are
 * written into text boxes and then pushed through their bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Lorvinor.Recorder.Core;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.ViewModel;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Application = System.Windows.Application;
using DataObject = System.Windows.DataObject;
using DragEventHandler = System.Windows.DragEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace Lorvinor.Recorder.RecorderUI.UI {
  /// <summary>
  /// Interaction logic for ConvertPanel.xaml
  /// </summary>
  public partial class ConvertPanel {

    #region Constructors

    public ConvertPanel() {
      InitializeComponent();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Only file drops show the copy cursor; other data keeps the default effect.
    /// </summary>
    private void InputFiles_OnDragEnter(object sender, DragEventArgs e) {
      if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
        e.Effects = DragDropEffects.Copy;
      }
    }

    /// <summary>
    /// Casts DataContext directly, so a ConvertPanelViewModel must be set there.
    /// </summary>
    private void InputFiles_OnDrop(object sender, DragEventArgs e) {
      if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
        // Note that you can have more than one file.
        var files = (string[])e.Data.GetData(DataFormats.FileDrop);
        ((ConvertPanelViewModel)DataContext).AddInputFiles(files);
      }
    }

    private void SelectTargetDir_OnClick(object sender, RoutedEventArgs e) {
      var dlg = new VistaFolderBrowserDialog();
      if (dlg.ShowDialog() == true) {
        TargetDir.Text = dlg.SelectedPath;
        // Setting Text from code leaves the source stale until the box loses focus under TextBox's
        // default trigger, so the binding is pushed at once; the ?. skips this when no binding
        // exists.
        BindingOperations.GetBindingExpression(TargetDir, TextBox.TextProperty)?.UpdateSource();
      }
    }

    private void SelectTargetFile_OnClick(object sender, RoutedEventArgs e) {
      // The three resource filters are joined with "|" into one dialog filter list.
      var dlg = new SaveFileDialog {
        Filter = string.Join("|", Properties.Resources.FileFilter_TextFiles, Properties.Resources.FileFilter_XmlFiles,
                             Properties.Resources.FileFilter_BinaryFiles)
      };

      // Show save file dialog box
      if (dlg.ShowDialog() == true) {
        TargetFile.Text = dlg.FileName;
        BindingOperations.GetBindingExpression(TargetFile, TextBox.TextProperty)?.UpdateSource();
      }
    }

    /// <summary>
    /// Does nothing when DataContext is not a ConvertPanelViewModel.
    /// </summary>
    private void ConnectionStringPropertyValueChanged(object sender, Xceed.Wpf.Toolkit.PropertyGrid.PropertyValueChangedEventArgs args) {
      (DataContext as ConvertPanelViewModel)?.ConnectionStringPropertyValueChanged();
    }

    /// <summary>
    /// Sends a synthetic right-button down and up through the input manager with the button as
    /// source, so the button reacts as if it were right-clicked.
    /// </summary>
    private void MruConnectionString_OnClick(object sender, RoutedEventArgs e) {
      // note that we need to use Environment.TickCount as timestamp here
      // see https://stackoverflow.com/questions/20543971/timestamp-in-input-manager-doesnt-update
      var mouseDownEvent = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right) {
        RoutedEvent = Mouse.MouseDownEvent,
        Source = sender
      };
      InputManager.Current.ProcessInput(mouseDownEvent);

      var mouseUpEvent = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right) {
        RoutedEvent = Mouse.MouseUpEvent,
        Source = sender
      };
      InputManager.Current.ProcessInput(mouseUpEvent);
    }

    #endregion
  }
}
