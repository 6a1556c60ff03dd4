/*
 * Holds the password entered in a dialog as a SecureString and raises PropertyChanged when a
 * different instance is assigned.
 */
using GalaSoft.MvvmLight;
using System.Security;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class PasswordDialogViewModel : ViewModelBase
    {
        private SecureString _password;

        public SecureString Password
        {
            get { return _password;  }
            set { Set(() => Password, ref _password, value); }
        }
    }
}
