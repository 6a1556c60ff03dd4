/*
 * Acts as the root view model of the main window: it builds a service provider shared by the panel
 * view models, tracks licence state, and exposes update, help and licence installation to the
 * view. The constructor registers the options view model, this instance, and factories for the
 * record, convert and analyze panels. Each panel is created lazily on first access and receives
 * the same provider. Licence flags are read at construction and, if either component is
 * unlicensed, are refreshed whenever Licensing raises LicenseChanged.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Resources = Lorvinor.Recorder.RecorderUI.Properties.Resources;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly ServiceProviderImpl _serviceProvider;
        private readonly RecorderOptionsViewModel _options;
        private RecordPanelViewModel _recordPanelViewModel;
        private ConvertPanelViewModel _convertPanelViewModel;
        private AnalyzePanelViewModel _analyzePanelViewModel;
        private InfoPanelViewModel _infoPanelViewModel;
        private UpdateInfo _updateInfo;
        private bool _uiDemoMode;
        private bool _runDemoMode;

        public MainWindowViewModel(IServiceProvider serviceProvider)
        {
            // Every panel receives this wrapped provider, so the services registered here are
            // visible to all of them. The options view model is created after the wrapper so it
            // can be handed that same provider.
            _serviceProvider = new ServiceProviderImpl(serviceProvider);
            _options = new RecorderOptionsViewModel(_serviceProvider);
            _serviceProvider.RegisterService<IRecorderOptions>(_options);
            _serviceProvider.RegisterService(this);
            // Panels are registered as factories over the lazy getters rather than as instances.
            // Asking the provider for a panel therefore creates it only when first needed and
            // returns the cached object afterwards.
            _serviceProvider.RegisterService(() => RecordPanelViewModel, false);
            _serviceProvider.RegisterService(() => ConvertPanelViewModel, false);
            _serviceProvider.RegisterService(() => AnalyzePanelViewModel, false);

            _uiDemoMode = !Licensing.IsComponentLicenced("RECORDER");
            _runDemoMode = !Licensing.IsComponentLicenced("RECORDER-RUN");
            // The handler is attached only when something is unlicensed; if both components are
            // licensed at startup, the flags stay fixed. The handler re-reads both flags and
            // notifies IsDemoMode and DemoText, the two properties derived from them.
            if (_uiDemoMode || _runDemoMode)
            {
                Licensing.LicenseChanged += (sender, args) =>
                {
                    _uiDemoMode = !Licensing.IsComponentLicenced("RECORDER");
                    _runDemoMode = !Licensing.IsComponentLicenced("RECORDER-RUN");
                    RaisePropertyChanged(() => IsDemoMode);
                    RaisePropertyChanged(() => DemoText);
                };
            }
        }

        public RecorderOptionsViewModel OptionsViewModel { get { return _options; } }

        public RecordPanelViewModel RecordPanelViewModel
        {
            // Created on first read and cached for the life of this view model; the other panel
            // properties follow the same pattern.
            get { return _recordPanelViewModel ?? (_recordPanelViewModel = new RecordPanelViewModel(_serviceProvider)); }
        }

        public ConvertPanelViewModel ConvertPanelViewModel
        {
            get { return _convertPanelViewModel ?? (_convertPanelViewModel = new ConvertPanelViewModel(_serviceProvider)); }
        }

        public AnalyzePanelViewModel AnalyzePanelViewModel
        {
            get { return _analyzePanelViewModel ?? (_analyzePanelViewModel = new AnalyzePanelViewModel(_serviceProvider)); }
        }

        public InfoPanelViewModel InfoPanelViewModel
        {
            get { return _infoPanelViewModel ?? (_infoPanelViewModel = new InfoPanelViewModel(_serviceProvider)); }
        }

        public UpdateInfo UpdateInfo
        {
            get { return _updateInfo; }
            set
            {
                // Set returns true only when the value actually changes. The three availability
                // flags are computed from _updateInfo, so they are re-announced only then.
                if (Set(() => UpdateInfo, ref _updateInfo, value))
                {
                    RaisePropertyChanged(() => IsUpdateAvailable);
                    RaisePropertyChanged(() => IsUpdateReleaseNotesAvailable);
                    RaisePropertyChanged(() => IsUpdateDownloadAvailable);
                }
            }
        }

        public bool IsUpdateAvailable
        {
            // Any non-null UpdateInfo counts as an available update, even when it carries neither
            // a release notes URL nor a download URL.
            get { return _updateInfo != null; }
        }

        public bool IsUpdateReleaseNotesAvailable
        {
            get { return _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.ReleaseNotesUrl); }
        }

        public bool IsUpdateDownloadAvailable
        {
            get { return _updateInfo != null && !string.IsNullOrEmpty(_updateInfo.Url); }
        }

        public bool IsDemoMode
        {
            get { return _uiDemoMode; }
        }

        public string DemoText
        {
            get
            {
                // Order matters: when both flags are set, the combined text is chosen; otherwise
                // each single flag selects its own text. With everything licensed the result is an
                // empty string, not null.
                if (_runDemoMode && _uiDemoMode)
                    return Resources.Demo_Text;
                if (_uiDemoMode)
                    return Resources.UIDemo_Text;
                if (_runDemoMode)
                    return Resources.RunDemo_Text;
                return "";
            }
        }

        public string MachineID { get { return Licensing.MachineIds.First(); } }

        public string Title { get { return $"{Resources.MainWindow_Title} v{Assembly.GetExecutingAssembly().GetName().Version}"; } }

        private ICommand _installLicenseCommand;

        public ICommand InstallLicenseCommand
        {
            get { return _installLicenseCommand ?? (_installLicenseCommand = new RelayCommand<string>(InstallLicense)); }
        }

        /// <summary>
        /// A null argument, as when the command runs without a parameter, opens a file dialog
        /// filtered to *.lic; if that also yields null, nothing happens. Otherwise the chosen file
        /// is copied over Recorder.lic next to the executing assembly, replacing any existing one,
        /// unless it already is that path. Licensing is then reloaded from the copy.
        /// </summary>
        private void InstallLicense(string fileName)
        {
            if (fileName == null)
                fileName = _serviceProvider.GetService<IDialogService>().ShowOpenFileDialog(Resources.FileFilter_LicenseFiles, "*.lic");

            if (fileName != null)
            {
                var licFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Recorder.lic");
                if (fileName != licFile)
                    File.Copy(fileName, licFile, true);
                Licensing.InitFromFile(licFile);
            }
        }

        private ICommand _helpCommand;

        public ICommand HelpCommand
        {
            get { return _helpCommand ?? (_helpCommand = new RelayCommand(ShowHelp, CanShowHelp)); }
        }

        /// <summary>
        /// Resolved once, on first use. A UI culture whose name starts with de (any case) selects
        /// the de-DE folder, and anything else selects en-US. The result is the culture folder
        /// under the assembly directory; null is cached if the file is missing, which keeps the
        /// help command disabled through CanShowHelp.
        /// </summary>
        private readonly Lazy<string> _helpFile = new Lazy<string>(() =>
        {
            var lang = "en-US";
            if (CultureInfo.CurrentUICulture.Name.StartsWith("de", StringComparison.OrdinalIgnoreCase))
                lang = "de-DE";
            var helpFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), lang, "Recorder.chm");
            return File.Exists(helpFile) ? helpFile : null;
        });

        private void ShowHelp()
        {
            if (_helpFile.Value != null)
                System.Windows.Forms.Help.ShowHelpIndex(null, _helpFile.Value);
        }

        private bool CanShowHelp()
        {
            return _helpFile.Value != null;
        }
    }
}
