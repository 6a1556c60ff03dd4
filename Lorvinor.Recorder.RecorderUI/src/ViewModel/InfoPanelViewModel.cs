using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using log4net;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// ViewModel for the information panel.
    /// </summary>
    public class InfoPanelViewModel : ViewModelBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(InfoPanelViewModel));

        private readonly ServiceProviderImpl _serviceProvider;
        private ICommand _installLicenseCommand;


        /// <summary>
        /// Initializes a new instance of the <see cref="InfoPanelViewModel" /> class.
        /// Used in design mode.
        /// </summary>
        public InfoPanelViewModel()
            : this(null)
        {
        }

        public InfoPanelViewModel(IServiceProvider serviceProvider)
        {
            // The parameterless design-mode constructor passes null here, so the wrapper is
            // created even without a real service provider.
            _serviceProvider = new ServiceProviderImpl(serviceProvider);

            // to forward LicenseChanged event to our INotifyPropertyChanged interface
            Licensing.LicenseChanged += (sender, args) =>
            {
                // The handler ignores sender and arguments and refreshes both status strings,
                // whichever component changed.
                RaisePropertyChanged(() => LicenseRecorderUI);
                RaisePropertyChanged(() => LicenseRecorder);
            };
        }

        public string VersionString
        {
            get
            {
                // The assembly's Version is passed as the single argument to the localized format
                // string Info_Version.
                return string.Format(Resources.Info_Version, Assembly.GetExecutingAssembly().GetName().Version);
            }
        }

        public string CopyrightString
        {
            get
            {
                var attr = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute));
                if (attr != null)
                    return attr.Copyright;
                    
                return string.Empty;
            }
        }

        public string LicenseRecorderUI
        {
            get
            {
                // "RECORDER" and "RECORDER-RUN" are the component ids that Licensing is asked
                // about; each status is only one of two resource strings.
                if (!Licensing.IsComponentLicenced("RECORDER"))
                    return Resources.Info_NotLicensed;
                
                return Resources.Info_Licensed;
            }
        }

        public string LicenseRecorder 
        {
            get
            {
                if (!Licensing.IsComponentLicenced("RECORDER-RUN"))
                    return Resources.Info_NotLicensed;

                return Resources.Info_Licensed;
            }
        }

        /// <summary>
        /// Gets the first of the machine ids.
        /// </summary>
        public string MachineID => Licensing.MachineIds.First();

        #region Commands

        /// <summary>
        /// A command to drop files on. If fileName is null, a OpenFileDialog is displayed.
        /// </summary>
        public ICommand InstallLicenseCommand
        {
            get
            {
                // The command is created on first read and the same instance is returned
                // afterwards.
                if (_installLicenseCommand == null)
                {
                    _installLicenseCommand = new RelayCommand<string>(InstallLicense);
                }
                return _installLicenseCommand;
            }
        }

        private void InstallLicense(string fileName)
        {
            // A null argument means no file was dropped, so the user is asked to pick one; if the
            // dialog also yields null, nothing is installed.
            if (fileName == null)
            {
                fileName = _serviceProvider.GetService<IDialogService>().ShowOpenFileDialog(Resources.FileFilter_LicenseFiles, "*.lic");
            }

            if (fileName != null)
            {
                // The licence always lands in the directory of the executing assembly as
                // Recorder.lic, and an existing file there is overwritten.
                var targetFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Recorder.lic");
                // The copy is skipped when the chosen path already is the target, so the file is
                // never copied onto itself.
                if (fileName != targetFileName)
                {
                    File.Copy(fileName, targetFileName, true);
                }

                // Licensing is reloaded from the target path in every case, including when the
                // copy was skipped.
                Licensing.InitFromFile(targetFileName);
            }
        }

        #endregion
    }
}
