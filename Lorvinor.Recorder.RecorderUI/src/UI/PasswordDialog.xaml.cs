/*
 * Modal password prompt: on OK it copies the password box's secure string into the
 * PasswordDialogViewModel held as DataContext, if there is one, and closes with a true dialog
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using Lorvinor.Recorder.RecorderUI.ViewModel;

namespace Lorvinor.Recorder.RecorderUI.UI
{
    /// <summary>
    /// Interaction logic for PasswordDialog.xaml
    /// </summary>
    public partial class PasswordDialog : Window
    {
        public PasswordDialog()
        {
            InitializeComponent();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            PasswordDialogViewModel vm = DataContext as PasswordDialogViewModel;
            if (vm != null) {
                vm.Password = PasswordBox.SecurePassword;
            }
            DialogResult = true;
        }
    }
}
