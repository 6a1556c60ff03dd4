/*
 * Lists the metadata files of a panel (MetaDataFiles) by file name and adds more through a file
 * dialog. Each chosen file is loaded with ProjectInformation.Load, which asks for a password
 * through the PasswordDialog where the file needs one; a file whose password is not given is
 * skipped, and a file that fails to load is reported in a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Windows;
using Lorvinor.Recorder.Engine.MetaData;
using Lorvinor.Recorder.RecorderUI.Service;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI {

    /// <summary>
    /// User control that shows and adds the metadata files of a panel.
    /// </summary>
    public partial class MetaDataControl {

        public static readonly DependencyProperty MetaDataFilesProperty =
            DependencyProperty.Register("MetaDataFiles", typeof(ObservableCollection<MetaDataViewModel>), typeof(MetaDataControl));

        private readonly IDialogService _dialogService;

        public MetaDataControl() {
            InitializeComponent();
            _dialogService = new DialogService(this);
        }

        public ObservableCollection<MetaDataViewModel> MetaDataFiles {
            get { return (ObservableCollection<MetaDataViewModel>)GetValue(MetaDataFilesProperty); }
            set { SetValue(MetaDataFilesProperty, value); }
        }

        private void AddMetaDataButton_OnClick(object sender, RoutedEventArgs e) {
            var files = _dialogService.ShowOpenFilesDialog(string.Join("|", Properties.Resources.FileFilter_AllMetaDataFiles, Properties.Resources.FileFilter_EtsProjectFiles,
                                                                       Properties.Resources.FileFilter_KeyringFiles, Properties.Resources.FileFilter_XmlFiles), null);
            if (files == null) return;
            foreach (var file in files) {
                try {
                    var projectInformation = ProjectInformation.Load(file, GetPassword);
                    if (projectInformation != null) {
                        MetaDataFiles.Add(new MetaDataViewModel(new FileInfo(file), projectInformation));
                    }
                }
                catch (Exception exception) {
                    _dialogService.ShowMessageBox(exception.Message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                }
            }
        }

        private SecureString GetPassword() {
            var viewModel = new PasswordDialogViewModel();
            return _dialogService.ShowDialog(viewModel, typeof(PasswordDialog)) == true ? viewModel.Password : null;
        }
    }
}
