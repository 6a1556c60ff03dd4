/*
 * Shows dialogs and message boxes owned by a window found from the element passed in. Owner
 * resolves that window lazily and caches it, trying Window.GetWindow, then a visual-tree walk,
 * then the application's main window. Dialog and message-box calls marshal to the owner's
 * dispatcher when made from another thread. Pickers return the chosen path or paths, and null on
 * cancel.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Ookii.Dialogs.Wpf;

namespace Lorvinor.Recorder.RecorderUI.Service
{
    using Microsoft.Win32;
    using Properties;

    class DialogService : IDialogService
    {
        /// <summary>
        /// Once set, this is never resolved again, even if the element later moves.
        /// </summary>
        private Window _owner;
        private readonly DependencyObject _dependencyObject;

        public DialogService(DependencyObject owner)
        {
            _dependencyObject = owner;
        }

        public Window Owner 
        {
            get
            {
                if (_owner == null) {
                    _owner = Window.GetWindow(_dependencyObject);
                    if (_owner == null) {
                        DependencyObject dependent = _dependencyObject;
                        while (dependent != null && !(dependent is Window)) {
                            dependent = VisualTreeHelper.GetParent(dependent);
                        }
                        _owner = dependent as Window;
                    }
                    if (_owner == null) {
                        _owner = Application.Current.MainWindow;
                    }
                }
                return _owner;
            }
        }

        public bool? ShowDialog(object viewModel, Type dialogType)
        {
            //Make sure that the current thread has access to the UI object
            if (Owner != null && !Owner.CheckAccess()) {
                // Re-enters this method on the UI thread, where the access check passes and the
                // dialog is created there.
                return Owner.Dispatcher.Invoke(() => ShowDialog(viewModel, dialogType));
            }

            // dialogType must be a Window type with a public parameterless constructor; otherwise
            // creation or the cast throws.
            Window dialog = (Window) Activator.CreateInstance(dialogType);
            dialog.DataContext = viewModel;
            dialog.Owner = Owner;

            return dialog.ShowDialog();
        }

        public MessageBoxResult ShowMessageBox(string message, MessageBoxButton button, MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            //Make sure that the current thread has access to the UI object
            if (Owner != null && !Owner.CheckAccess()) {
                // The caption is always the main window title resource, and the box is owned by
                // the resolved window.
                return Owner.Dispatcher.Invoke(() => MessageBox.Show(Owner, message, Resources.MainWindow_Title, button, icon, defaultResult));
            }

            return MessageBox.Show(Owner, message, Resources.MainWindow_Title, button, icon, defaultResult);

        }

        public string ShowOpenFileDialog(string filter, string defaultExt)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog {Filter = filter, DefaultExt = defaultExt};
            if (openFileDialog.ShowDialog(Owner) == true) {
                return openFileDialog.FileName;
            }
            return null;
        }

        public string[] ShowOpenFilesDialog(string filter, string defaultExt)
        {
            // Multiselect lets FileNames hold every chosen file; cancelling gives null rather than
            // an empty array.
            OpenFileDialog openFilesDialog = new OpenFileDialog { Filter = filter, DefaultExt = defaultExt, Multiselect = true};
            if (openFilesDialog.ShowDialog(Owner) == true) {
                return openFilesDialog.FileNames;
            }
            return null;
        }

        public string ShowSaveFileDialog(string filter, string defaultName)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog { Filter = filter, FileName = defaultName };
            if (saveFileDialog.ShowDialog(Owner) == true) {
                return saveFileDialog.FileName;
            }
            return null;
        }

        public string ShowFolderBrowserDialog(string currentPath)
        {
            // make sure the current path exists
            try {
                // Creates the missing folder so the picker can open on it; any failure is
                // swallowed and the picker still opens with that path.
                if(!String.IsNullOrEmpty(currentPath) && !Directory.Exists(currentPath)) {
                    Directory.CreateDirectory(currentPath);
                }
            } catch (Exception) {
                // ignored
            }

            // now open the directory selection dialog
            VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog {ShowNewFolderButton = true, RootFolder = Environment.SpecialFolder.Desktop, SelectedPath = currentPath};
            if (folderBrowserDialog.ShowDialog() == true) {
                return folderBrowserDialog.SelectedPath;
            }
            return null;
        }
    }
}
