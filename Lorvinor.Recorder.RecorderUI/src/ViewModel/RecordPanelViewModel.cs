/*
 * Backs a WPF panel for editing, loading, saving and launching a recorder configuration made of
 * sources and sinks. The one RecorderConfiguration object holds the state. The Sources and Sinks
 * collections are built on demand as wrappers over its lists and are dropped whenever New or Open
 * replaces it. Edits made through those wrappers set IsDirty. Start, install and uninstall first
 * save if needed, then run Recorder.exe from the assembly's folder with the config path. A
 * one-second timer on a worker thread watches the registry for a "Recorder" service key and moves
 * changes to the UI thread so command availability is rechecked, and Cleanup stops that timer and
 * releases the key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.Engine.Sources;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using Microsoft.Win32;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// View model for the configuring the recording.
    /// </summary>
    public class RecordPanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Null when built through the parameterless constructor; most uses go through ?. so that
        /// dialogs and message boxes are simply skipped.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        
        /// <summary>
        /// The configuration being edited, replaced by NewConfig and OpenConfig; its Sources and
        /// Sinks lists are never null after either runs.
        /// </summary>
        private RecorderConfiguration _configuration;
        /// <summary>
        /// Path the configuration was last loaded from or saved to; null means it has never been
        /// saved, so Start and the service commands must save first.
        /// </summary>
        private string _configFileName;
        private ObservableCollection<SourceViewModel> _sources;
        private ObservableCollection<SinkViewModel> _sinks;
        /// <summary>
        /// Set by any change to sources, sinks or metadata and cleared by New, Open and a
        /// successful Save; a save that did not happen leaves it set.
        /// </summary>
        private bool _isDirty;
        private object _selectedObject;
        /// <summary>
        /// The Recorder.exe process started by Start; non-null disables Start until the process
        /// exits.
        /// </summary>
        private Process _runningRecorder;
        /// <summary>
        /// Only written on the UI thread inside the dispatcher callback, and read by the install
        /// and uninstall CanExecute checks.
        /// </summary>
        private bool _serviceIsInstalled;

        /// <summary>
        /// The registry Services key, kept open for the timer; null if it could not be opened, in
        /// which case no timer runs and the service counts as not installed.
        /// </summary>
        private RegistryKey _servicesKey;
        private Timer _queryRegistryTimer;

        /// <summary>
        /// Commands are created on first access and cached, so bindings always receive the same
        /// instance.
        /// </summary>
        private ICommand _newConfigCommand;
        private ICommand _openConfigCommand;
        private ICommand _saveConfigCommand;
        private ICommand _addSourceCommand;
        private ICommand _addKnxSourceCommand;
        private ICommand _deleteSourceCommand;
        private ICommand _addSinkCommand;
        private ICommand _deleteSinkCommand;
        private ICommand _scanSourcesCommand;
        private ICommand _startCommand;
        private ICommand _installServiceCommand;
        private ICommand _uninstallServiceCommand;

        public RecordPanelViewModel()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecordPanelViewModel"/> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        public RecordPanelViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            
            // Sets up an empty configuration so that _configuration is never null for the property
            // getters.
            NewConfig();

            // Query windows services
            _servicesKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", RegistryRights.EnumerateSubKeys);
            // The timer fires after one second and then every second on a thread-pool thread.
            if (_servicesKey != null)
                _queryRegistryTimer = new Timer(QueryRegistryTimer, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Called when this instance should perform its final cleanup.
        /// </summary>
        public override void Cleanup()
        {
            // Disposes the timer before the key; a callback already in progress may still reach
            // the key, which QueryRegistryTimer tolerates.
            if (_queryRegistryTimer != null)
            {
                _queryRegistryTimer.Dispose();
                _queryRegistryTimer = null;
            }

            if (_servicesKey != null)
            {
                _servicesKey.Dispose();
                _servicesKey = null;
            }
        }

        /// <summary>
        /// Eventhandler that queries the registry to check wether the service is installed.
        /// </summary>
        /// <param name="state">The timer state.</param>
        private void QueryRegistryTimer(object state)
        {
            // Copies the field into a local so that Cleanup setting it to null mid-callback cannot
            // cause a null reference here.
            RegistryKey servicesKey = _servicesKey;
            if (servicesKey != null)
            {
                bool serviceIsInstalled = false;
                RegistryKey serviceKey;
                try
                {
                    serviceKey = servicesKey.OpenSubKey("Recorder");
                }
                catch (ObjectDisposedException)
                {
                    // Cleanup disposed the key after the check above.
                    return;
                }
                // The presence of a "Recorder" subkey under Services is taken to mean the service
                // is installed; the key is only probed and closed at once.
                if (serviceKey != null)
                {
                    serviceIsInstalled = true;
                    serviceKey.Dispose();
                }

                // Only changes are marshalled, so the UI thread is not disturbed every second
                // while the state stays the same.
                if (serviceIsInstalled != _serviceIsInstalled)
                {
                    // From background thread invoke does not work with MessageBox.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _serviceIsInstalled = serviceIsInstalled;
                        // RelayCommand reevaluates CanExecute on CommandManager.RequerySuggested;
                        // forcing it makes the install and uninstall buttons update without
                        // waiting for user input.
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }
        }

        /// <summary>
        /// Gets the collection of source objects.
        /// </summary>
        /// <value>The sources.</value>
        public ObservableCollection<SourceViewModel> Sources
        {
            get
            {
                // Built on first access from the configuration's list, so items added to the
                // configuration before that are picked up automatically; NewConfig and OpenConfig
                // reset the field to null to force a rebuild.
                if (_sources == null)
                {
                    _sources = new ObservableCollection<SourceViewModel>(
                        _configuration.Sources.Select(CreateSourceViewModel));
                    _sources.CollectionChanged += (sender, args) =>
                    {
                        // Only removals are mirrored back into the configuration; additions must
                        // go through AddSource, AddKnxSource or ScanSources, which update both the
                        // configuration and this collection.
                        if (args.Action == NotifyCollectionChangedAction.Remove)
                        {
                            foreach (SourceViewModel model in args.OldItems.Cast<SourceViewModel>())
                            {
                                _configuration.Sources.Remove(model.Source);
                            }
                            IsDirty = true;
                        }
                    };
                }
                return _sources;
            }
        }

        /// <summary>
        /// Wraps a configuration entry and treats any property change other than IsSelected as an
        /// edit, so selecting rows in the UI does not mark the configuration dirty.
        /// </summary>
        private SourceViewModel CreateSourceViewModel(SourceConfiguration source)
        {
            var model = SourceViewModel.Create(source);
            model.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != nameof(SourceViewModel.IsSelected))
                {
                    IsDirty = true;
                }
            };
            return model;
        }

        /// <summary>
        /// Gets the collection of sink objects.
        /// </summary>
        /// <value>The sinks.</value>
        public ObservableCollection<SinkViewModel> Sinks
        {
            get
            {
                if (_sinks == null)
                {
                    // Built lazily from the configuration, the same way as Sources.
                    _sinks = new ObservableCollection<SinkViewModel>(
                        _configuration.Sinks.Select(CreateSinkViewModel));
                    _sinks.CollectionChanged += (sender, args) =>
                    {
                        if (args.Action == NotifyCollectionChangedAction.Remove)
                        {
                            foreach (SinkViewModel model in args.OldItems.Cast<SinkViewModel>())
                            {
                                _configuration.Sinks.Remove(model.Sink);
                            }
                            IsDirty = true;
                        }
                    };
                }
                return _sinks;
            }
        }

        /// <summary>
        /// Same dirty tracking as CreateSourceViewModel, applied to a sink.
        /// </summary>
        private SinkViewModel CreateSinkViewModel(SinkConfiguration sink)
        {
            SinkViewModel model = SinkViewModel.Create(sink);
            model.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != nameof(SinkViewModel.IsSelected))
                {
                    IsDirty = true;
                }
            };
            return model;
        }

        /// <summary>
        /// Gets or sets the selected object. This could either be a source or a sink.
        /// </summary>
        /// <value>The selected object.</value>
        public object SelectedObject
        {
            get { return _selectedObject; }
            set { Set(() => SelectedObject, ref _selectedObject, value); }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            set { Set(() => IsDirty, ref _isDirty, value); }
        }

        public string MetaData
        {
            get { return _configuration.MetaData; }
            set
            {
                // Set needs a ref to a field, so the current value is copied into a local,
                // compared and notified there, and written back only if it changed.
                string metaData = _configuration.MetaData;
                if (Set(() => MetaData, ref metaData, value))
                {
                    _configuration.MetaData = metaData;
                    IsDirty = true;
                }
            }
        }

        public ICommand NewConfigCommand
        {
            get { return _newConfigCommand ?? (_newConfigCommand = new RelayCommand(NewConfig)); }
        }

        public ICommand OpenConfigCommand
        {
            get { return _openConfigCommand ?? (_openConfigCommand = new RelayCommand<string>(OpenConfig)); }
        }

        public ICommand SaveConfigCommand
        {
            get { return _saveConfigCommand ?? (_saveConfigCommand = new RelayCommand<string>(SaveConfig)); }
        }

        public ICommand AddSourceCommand
        {
            get { return _addSourceCommand ?? (_addSourceCommand = new RelayCommand<Type>(AddSource)); }
        }

        public ICommand AddKnxSourceCommand
        {
            get { return _addKnxSourceCommand ?? (_addKnxSourceCommand = new RelayCommand<string>(AddKnxSource)); }
        }

        public ICommand DeleteSourceCommand
        {
            get { return _deleteSourceCommand ?? (_deleteSourceCommand = new RelayCommand(DeleteSource, CanDeleteSource)); }
        }

        public ICommand AddSinkCommand
        {
            get { return _addSinkCommand ?? (_addSinkCommand = new RelayCommand<Type>(AddSink)); }
        }

        public ICommand DeleteSinkCommand
        {
            get { return _deleteSinkCommand ?? (_deleteSinkCommand = new RelayCommand(DeleteSink, CanDeleteSink)); }
        }


        public ICommand ScanSourcesCommand
        {
            get { return _scanSourcesCommand ?? (_scanSourcesCommand = new RelayCommand(ScanSources)); }
        }

        public ICommand StartCommand
        {
            get { return _startCommand ?? (_startCommand = new RelayCommand(Start, CanStart)); }
        }

        public ICommand InstallServiceCommand
        {
            get { return _installServiceCommand ?? (_installServiceCommand = new RelayCommand(InstallService, CanInstallService)); }
        }

        public ICommand UninstallServiceCommand
        {
            get { return _uninstallServiceCommand ?? (_uninstallServiceCommand = new RelayCommand(UninstallService, CanUninstallService)); }
        }

        /// <summary>
        /// Action method corresponding to the New command.
        /// </summary>
        private void NewConfig()
        {
            // Starts with empty lists rather than null so that Add, Any and the lazy collections
            // work at once.
            _configuration = new RecorderConfiguration()
            {
                Sources = new List<SourceConfiguration>(),
                Sinks = new List<SinkConfiguration>(),
            };
            // Dropping the wrappers makes the next Sources/Sinks access rebuild them from the new
            // configuration, and the notifications below make bindings fetch them.
            _sources = null;
            _sinks = null;
            _configFileName = null;
            SelectedObject = null;
            IsDirty = false;

            RaisePropertyChanged(() => Sources);
            RaisePropertyChanged(() => Sinks);
            RaisePropertyChanged(() => MetaData);
        }

        /// <summary>
        /// Action method corresponding to the Open command.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        private void OpenConfig(string fileName)
        {
            // File name is not given as argument for invokation via wpf, so we open a dialog here
            if (fileName == null)
            {
                IDialogService dialogService = _serviceProvider?.GetService<IDialogService>();
                if (dialogService != null)
                    fileName = dialogService.ShowOpenFileDialog(Resources.FileFilter_ConfigFiles, ".json");
            }

            if (fileName == null)
                return;

            // Loading runs on a thread-pool thread and is waited for synchronously; running it
            // outside the UI synchronization context stops its internal awaits from trying to
            // resume on the blocked UI thread.
            _configuration = Task.Run(() => RecorderConfiguration.LoadAsync(fileName)).GetAwaiter().GetResult();
            // A loaded file may leave either list out, so both are normalised to empty lists to
            // keep the same rule NewConfig sets up.
            if (_configuration.Sources == null)
                _configuration.Sources = new List<SourceConfiguration>();
            if (_configuration.Sinks == null)
                _configuration.Sinks = new List<SinkConfiguration>();

            _sources = null;
            _sinks = null;
            _configFileName = fileName;
            SelectedObject = null;
            IsDirty = false;

            RaisePropertyChanged(() => Sources);
            RaisePropertyChanged(() => Sinks);
            RaisePropertyChanged(() => MetaData);
        }

        /// <summary>
        /// Action method corresponding to the Save command.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        private void SaveConfig(string fileName)
        {
            // File name is not given as argument for invokation via wpf, so we open a dialog here
            if (fileName == null)
                fileName = _configFileName;
            // The file name is resolved in order: the argument, then the current file, then a save
            // dialog. If all of these give null, nothing is written and IsDirty stays set, which
            // Start and the service commands check.
            if (fileName == null)
            {
                IDialogService dialogService = _serviceProvider?.GetService<IDialogService>();
                if (dialogService != null)
                    fileName = dialogService.ShowSaveFileDialog(Resources.FileFilter_ConfigFiles, "recorderconfig.json");
            }
            if (fileName == null)
                return;

            // Runs off the UI context and blocks until done, as in OpenConfig; the file name and
            // dirty flag are only updated after the save completes.
            Task.Run(() => _configuration.SaveAsync(fileName)).GetAwaiter().GetResult();
            _configFileName = fileName;
            IsDirty = false;
        }

        private void AddSource(Type type)
        {
            // The type comes from the command parameter; anything not derived from
            // SourceConfiguration is rejected, and Activator also needs a public parameterless
            // constructor.
            if (!typeof(SourceConfiguration).IsAssignableFrom(type))
                throw new ArgumentException();

            SourceConfiguration source = (SourceConfiguration)Activator.CreateInstance(type);
            // The Id is based on the type name without its suffix; for example
            // KnxSourceConfiguration gives base "Knx", and with no sources yet the Id becomes
            // "Knx1".
            source.Id = ConstructUniqueInterfaceId(type.Name.Replace("SourceConfiguration", ""));
            _configuration.Sources.Add(source);
            // If the wrappers have not been built yet, the lazy getter will create one for this
            // source from the configuration later.
            if (_sources != null)
                _sources.Add(CreateSourceViewModel(source));
            IsDirty = true;
        }

        private void AddKnxSource(string connectionString)
        {
            KnxSourceConfiguration source = new KnxSourceConfiguration();
            source.Id = ConstructUniqueInterfaceId("KNX");
            source.ConnectionString = connectionString;
            _configuration.Sources.Add(source);
            if (_sources != null)
                _sources.Add(CreateSourceViewModel(source));
            IsDirty = true;
        }

        private void DeleteSource()
        {
            // Materialised with ToArray because removing from Sources while enumerating it would
            // invalidate the enumeration.
            foreach (SourceViewModel model in Sources.Where(b => b.IsSelected).ToArray())
            {
                _configuration.Sources.Remove(model.Source);
                // This removal also fires the CollectionChanged handler, which removes the same
                // configuration entry again from _configuration.Sources.
                Sources.Remove(model);
                IsDirty = true;
            }
        }

        private bool CanDeleteSource()
        {
            return Sources.Any(b => b.IsSelected);
        }

        private void DeleteSink()
        {
            foreach (SinkViewModel model in Sinks.Where(b => b.IsSelected).ToArray())
            {
                _configuration.Sinks.Remove(model.Sink);
                Sinks.Remove(model);
                IsDirty = true;
            }
        }

        private bool CanDeleteSink()
        {
            return Sinks.Any(b => b.IsSelected);
        }

        /// <summary>
        /// Unlike sources, sinks get no Id assigned here.
        /// </summary>
        private void AddSink(Type type)
        {
            if (!typeof(SinkConfiguration).IsAssignableFrom(type))
                throw new ArgumentException();

            SinkConfiguration sink = (SinkConfiguration)Activator.CreateInstance(type);
            _configuration.Sinks.Add(sink);
            if (_sinks != null)
                _sinks.Add(CreateSinkViewModel(sink));
            IsDirty = true;
        }

        private void ScanSources()
        {
            // The continuation is scheduled on the context captured when ScanSources runs, which
            // is the UI thread when called from the command, so the collections can be changed
            // directly.
            KnxSource.ScanInterfacesAsync()
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // Shows only the innermost exception's message from the aggregated
                        // failure.
                        _serviceProvider?.GetService<IDialogService>()?.ShowMessageBox(t.Exception.GetBaseException().Message, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                        return;
                    }

                    foreach (KnxSourceConfiguration foundInterface in t.Result)
                    {
                        // An interface whose connection string is already configured is skipped,
                        // so repeated scans do not add duplicates.
                        if (!_configuration.Sources.OfType<KnxSourceConfiguration>().Any(b => b.ConnectionString == foundInterface.ConnectionString))
                        {
                            KnxSourceConfiguration source = new KnxSourceConfiguration();
                            // The discovered interface's own Id is kept if no source uses it yet;
                            // otherwise a numbered "Knx" Id is generated.
                            source.Id = ConstructUniqueInterfaceId("Knx", foundInterface.Id);
                            source.ConnectionString = foundInterface.ConnectionString;
                            _configuration.Sources.Add(source);
                            if (_sources != null)
                                _sources.Add(CreateSourceViewModel(source));
                            IsDirty = true;
                        }
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Checks uniqueness only against source Ids, using case-sensitive equality. Example: with
        /// sources "Knx1" and "Knx2" and no usable suggestion, "Knx1" and "Knx2" are taken, so the
        /// result is "Knx3".
        /// </summary>
        private string ConstructUniqueInterfaceId(string baseName, string suggestedName = null)
        {
            if (suggestedName != null && !_configuration.Sources.Any(b => b.Id == suggestedName))
                return suggestedName;

            int i = 1;
            while (true)
            {
                string candidate = baseName + i;
                if (!_configuration.Sources.Any(b => b.Id == candidate))
                    return candidate;
                i++;
            }
        }

        private void Start()
        {
            // The recorder reads the configuration from disk, so unsaved or never-saved edits are
            // saved first; if the save is cancelled, the file name is still null or IsDirty is
            // still true and nothing is launched.
            if (_configFileName == null || IsDirty)
            {
                SaveConfig(_configFileName);
                if (_configFileName == null || IsDirty)
                    return;
            }

            _runningRecorder = StartConsole(_configFileName);
            if (_runningRecorder != null)
            {
                // Without EnableRaisingEvents the Exited event is not raised, and _runningRecorder
                // would keep Start disabled.
                _runningRecorder.EnableRaisingEvents = true;
                // Exited is raised on a thread-pool thread, so the reset is dispatched to the UI
                // thread, where CanStart reads the field.
                _runningRecorder.Exited += (sender, args) =>
                {
                    // From background thread invoke does not work with MessageBox.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _runningRecorder = null;
                        CommandManager.InvalidateRequerySuggested();
                    });
                };
            }
        }

        /// <summary>
        /// Arguments that contain a space are wrapped in double quotes and all are joined with
        /// spaces; for example "-install" and "my config.json" become -install "my config.json".
        /// Process.Start may return null when no new process is started, so callers check for it.
        /// </summary>
        private Process StartConsole(params string[] arguments)
        {
            return Process.Start(
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Recorder.exe"),
                string.Join(" ", arguments.Select(arg => arg.Contains(' ') ? "\"" + arg + "\"" : arg)));
        }

        private bool CanStart()
        {
            if (_runningRecorder != null)
                return false;
            // Launching requires at least one source and one sink in the configuration.
            if (_configuration.Sources.Any() && _configuration.Sinks.Any())
                return true;
            return false;
        }

        private void InstallService()
        {
            // Without the "RECORDER-RUN" component licence, the demo message is shown and nothing
            // is installed.
            if (!Licensing.IsComponentLicenced("RECORDER-RUN"))
            {
                _serviceProvider.GetService<IDialogService>().ShowMessageBox(Resources.Demo_NoService, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK);
                return;
            }

            if (_configFileName == null || IsDirty)
            {
                SaveConfig(_configFileName);
                if (_configFileName == null || IsDirty)
                    return;
            }

            // The process handle is released at once without waiting for the installer to finish.
            StartConsole("-install", _configFileName)?.Dispose();
            // Manually query the registry so that we do not have to wait for the timer.
            QueryRegistryTimer(null);
        }

        /// <summary>
        /// Enabled only while the service key is absent and the configuration has at least one
        /// source and one sink.
        /// </summary>
        private bool CanInstallService()
        {
            if (_serviceIsInstalled)
                return false;

            if (_configuration.Sources.Any() && _configuration.Sinks.Any())
                return true;
            return false;
        }

        private void UninstallService()
        {
            if (_configFileName == null || IsDirty)
            {
                SaveConfig(_configFileName);
                if (_configFileName == null || IsDirty)
                    return;
            }

            // Uses the same save-first and launch pattern as InstallService, passing "-uninstall"
            // with the config path.
            StartConsole("-uninstall", _configFileName)?.Dispose();
            // Manually query the registry so that we do not have to wait for the timer.
            QueryRegistryTimer(null);
        }

        /// <summary>
        /// Depends only on the registry state seen by the timer, regardless of the current
        /// configuration.
        /// </summary>
        private bool CanUninstallService()
        {
            return _serviceIsInstalled;
        }
    }
}
