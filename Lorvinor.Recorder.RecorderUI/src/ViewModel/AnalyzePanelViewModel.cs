/*
 * Loads a recorder file into a list of event view models, then lets the user filter it, inspect it
 * and run plugins over it. Open starts a background task that enumerates Load's chunks and posts
 * each one to the UI dispatcher, where Data is built or extended. Setting Data reruns FilterEvents
 * and rebuilds CollectionView, and the analysis and UI plugins read that view as the visible event
 * set. Metadata files register an IProjectInformation with the shared service provider, which also
 * gates the name and datapoint-type columns. Column visibility is saved in settings as a
 * space-separated list of hidden column names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Evaluation.Analysis;
using Lorvinor.Recorder.RecorderUI.Model;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using Lorvinor.Recorder.RecorderUI.UI;
using Lorvinor.Recorder.UIPlugin;
using Expressions = Lorvinor.Recorder.Evaluation.Expressions;
using MetaData = Lorvinor.Recorder.Engine.MetaData;
using Task = System.Threading.Tasks.Task;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class AnalyzePanelViewModel : ViewModelBase
    {
        /// <summary>
        /// Static logger, used here only to warn when a filter predicate throws on an event.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(AnalyzePanelViewModel));

        /// <summary>
        /// Wraps the injected provider. Project information registered on this instance is what
        /// events, the reader and the plugins receive as their provider.
        /// </summary>
        private readonly Lorvinor.Recorder.Core.Utilities.ServiceProviderImpl _serviceProvider;

        private ICommand _openCommand;

        private ICommand _cancelCommand;

        private ICommand _applyFilterCommand;

        private ICommand _analyzeCommand;

        private ICommand _runAnalyzeCommand;

        private string _analyzeOutput;

        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// The most recent load task; IsLoading is derived from it.
        /// </summary>
        private Task _loadTask;

        private AsyncProgressInfo _loadProgress;

        /// <summary>
        /// Source for the newest load. Dispatcher callbacks and the continuation compare their
        /// captured source with this field by reference, which discards work from loads that have
        /// been superseded.
        /// </summary>
        private CancellationTokenSource _cancelSource;

        private string _loadError;

        /// <summary>
        /// All loaded events in file order. FilterEvents writes FilterMatch on every item in this
        /// list.
        /// </summary>
        private List<LoggerEventViewModel> _data;

        private List<LoggerEventViewModel> _filteredData;

        private ICollectionView _collectionView;

        private bool _hasMultipleInterfaces;

        private string _filterText;

        private string _filterError;

        /// <summary>
        /// Each MRU list reads and writes its settings property through the getter and setter
        /// lambdas given here.
        /// </summary>
        private readonly MruList _mruFilterList = new MruList(s => s.MruFilters, (s, v) => s.MruFilters = v);

        private readonly MruList _mruSearchList = new MruList(s => s.MruSearches, (s, v) => s.MruSearches = v);

        /// <summary>
        /// Predicate parsed from FilterText. When it is null, every event matches and FilteredData
        /// is the same list instance as Data.
        /// </summary>
        private Func<LoggerEvent, bool> _filter;

        /// <summary>
        /// How many neighbours on each side of a matching event are kept as context.
        /// </summary>
        private ushort _filterExtent;

        /// <summary>
        /// Adapts a delegate to IReportAnalysisIssue so that plugin issues are appended to
        /// AnalyzeOutput; the sender argument is ignored.
        /// </summary>
        private class ReportImpl : IReportAnalysisIssue
        {
            private readonly Action<AnalysisIssue> _action;

            public ReportImpl(Action<AnalysisIssue> action)
            {
                _action = action;
            }

            public void Report(IAnalysisPlugin sender, AnalysisIssue issue)
            {
                _action(issue);
            }
        }

        /// <summary>
        /// Progress sink passed to Load, which runs on a worker thread. Report marshals through
        /// BeginInvoke, so LoadProgress is set asynchronously on the dispatcher thread.
        /// </summary>
        private class LoadProgressImpl : IProgress<AsyncProgressInfo>
        {
            private readonly AnalyzePanelViewModel _vm;

            public LoadProgressImpl(AnalyzePanelViewModel vm)
            {
                _vm = vm;
            }

            public void Report(AsyncProgressInfo value)
            {
                _vm._dispatcher.BeginInvoke(new Action<AsyncProgressInfo>(p => { _vm.LoadProgress = p; }), value);
            }
        }

        /// <summary>
        /// Keeps App.PropertyChanged from being subscribed twice when both plugin getters run
        /// before a plugin manager exists.
        /// </summary>
        private bool _listeningToPluginManagerChanges;

        /// <summary>
        /// The plugin lists are built lazily; a null value means the list is rebuilt on the next
        /// read.
        /// </summary>
        private List<UIPluginViewModel> _uiPlugins;

        private List<AnalysisPluginViewModel> _analyzePlugins;

        private Control _pluginControl;

        /// <summary>
        /// Created lazily by MetaDataFiles, which also hooks its CollectionChanged event.
        /// </summary>
        private ObservableCollection<MetaDataViewModel> _metaDataFiles;

        /// <summary>
        /// Designer ctor
        /// </summary>
        public AnalyzePanelViewModel() : this(null)
        {
        }

        /// <summary>
        /// Captures the dispatcher of the creating thread, so LoadProgressImpl marshals progress
        /// back to whichever thread built this object. When the provider yields AnalyzeOptions,
        /// each metadata file that loads to a non-null result is added first; every add fires
        /// MetaDataFilesOnCollectionChanged and registers project information. Only after that is
        /// the input file opened.
        /// </summary>
        public AnalyzePanelViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = new Lorvinor.Recorder.Core.Utilities.ServiceProviderImpl(serviceProvider);
            _dispatcher = Dispatcher.CurrentDispatcher;

            if (_serviceProvider?.GetService<Options>() is AnalyzeOptions options)
            {
                if (options.Metadata != null)
                {
                    foreach (string file in options.Metadata)
                    {
                        // Called with three null arguments; a file whose load returns null is
                        // skipped silently.
                        var projectInformation = MetaData.ProjectInformation.Load(file, null, null, null);
                        if (projectInformation != null)
                        {
                            MetaDataFiles.Add(new MetaDataViewModel(new FileInfo(file), projectInformation));
                        }
                    }
                }

                if (!string.IsNullOrEmpty(options.InputFile))
                {
                    Open(options.InputFile);
                }
            }
        }

        /// <summary>
        /// The setter acts only on a real change. It recomputes HasMultipleInterfaces, refilters,
        /// rebuilds CollectionView over _filteredData and notifies Statistics. Chunks appended in
        /// Open through AddRange do not pass through this setter.
        /// </summary>
        public List<LoggerEventViewModel> Data
        {
            get => _data;
            set
            {
                if (Set(() => Data, ref _data, value))
                {
                    // True when any event's Interface differs from the first event's Interface.
                    // For example, interfaces A, A, B give true, while a null or empty list gives
                    // false.
                    HasMultipleInterfaces = (_data != null) && (_data.Count > 0) && _data.Any(b => b.Interface != _data[0].Interface);

                    FilterEvents();
                    CollectionView = new CollectionViewSource { Source = _filteredData }.View;
                    RaisePropertyChanged(nameof(Statistics));
                }
            }
        }

        public List<LoggerEventViewModel> FilteredData
        {
            get => _filteredData;
            private set => Set(() => FilteredData, ref _filteredData, value);
        }

        /// <summary>
        /// Works in three passes. First, each event is marked Match or None, or Match for all
        /// events when there is no filter; a predicate that throws is logged and counts as None.
        /// Second, matches spread Environment marks to nearby events. Third, FilteredData is built
        /// from the marks.
        /// </summary>
        private void FilterEvents()
        {
            if (_data == null)
            {
                FilteredData = null;
                return;
            }

            foreach (LoggerEventViewModel item in _data)
            {
                if (_filter == null)
                {
                    item.FilterMatch = FilterMatch.Match;
                }
                else
                {
                    try
                    {
                        item.FilterMatch = _filter(item.Event) ? FilterMatch.Match : FilterMatch.None;
                    }
                    catch (Exception)
                    {
                        _log.WarnFormat("Failed to evaluate filter on {0}", item.Event);
                        item.FilterMatch = FilterMatch.None;
                    }
                }
            }

            // Apply context/extend
            if (_filter != null && _filterExtent > 0)
            {
                for (int index = 0; index < _data.Count; index++)
                {
                    // Only events marked Match spread context. Events already marked Environment
                    // do not extend it further, so the context never grows beyond _filterExtent
                    // from a real match.
                    if (_data[index].FilterMatch != FilterMatch.Match)
                    {
                        continue;
                    }

                    for (int extendIndex = 1; extendIndex <= _filterExtent; extendIndex++)
                    {
                        // Only None neighbours are upgraded, so a Match is never downgraded.
                        // Example with extent 1 and a match at index 5: indexes 4 and 6 become
                        // Environment. A match at index 0 checks only forward, because index 0
                        // minus 1 fails the bounds test.
                        if (((index - extendIndex) >= 0) && (_data[index - extendIndex].FilterMatch == FilterMatch.None))
                        {
                            _data[index - extendIndex].FilterMatch = FilterMatch.Environment;
                        }

                        if (((index + extendIndex) < _data.Count) && (_data[index + extendIndex].FilterMatch == FilterMatch.None))
                        {
                            _data[index + extendIndex].FilterMatch = FilterMatch.Environment;
                        }
                    }
                }
            }

            if (_filter == null)
            {
                // Same list reference, not a copy; in this case Statistics shows only the total
                // count.
                FilteredData = _data;
            }
            else
            {
                // The new list keeps file order and includes the Environment context rows.
                FilteredData = _data.Where(i => i.FilterMatch != FilterMatch.None).ToList();
            }
        }

        public ICollectionView CollectionView
        {
            get => _collectionView;
            private set => Set(() => CollectionView, ref _collectionView, value);
        }

        public bool HasMultipleInterfaces
        {
            get => _hasMultipleInterfaces;
            set => Set(() => HasMultipleInterfaces, ref _hasMultipleInterfaces, value);
        }

        /// <summary>
        /// False before the first load and once the task has completed, whether it succeeded,
        /// faulted or was cancelled.
        /// </summary>
        public bool IsLoading => (_loadTask != null) && !_loadTask.IsCompleted;

        public AsyncProgressInfo LoadProgress
        {
            get => _loadProgress;
            set => Set(() => LoadProgress, ref _loadProgress, value);
        }

        public string LoadError
        {
            get => _loadError;
            set => Set(() => LoadError, ref _loadError, value);
        }

        /// <summary>
        /// Shows "0" when there is no data and the total when there is no filter. Otherwise it
        /// shows filtered over total; for example, 120 of 5000 events gives "120/5000".
        /// </summary>
        public string Statistics => _data == null
            ? "0"
            : _filter == null
                ? _data.Count.ToString()
                : $"{_filteredData.Count}/{_data.Count}";

        public string FilterText
        {
            get => _filterText;
            set => Set(() => FilterText, ref _filterText, value);
        }

        /// <summary>
        /// Refilters only when the value actually changed and a filter is active, showing a wait
        /// cursor meanwhile. Statistics is not raised here.
        /// </summary>
        public ushort FilterExtent
        {
            get => _filterExtent;
            set
            {
                if (Set(() => FilterExtent, ref _filterExtent, value) && (_filter != null))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    FilterEvents();
                    CollectionView = new CollectionViewSource { Source = _filteredData }.View;
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Clears the error, then parses FilterText; blank text removes the filter. If Parse
        /// throws, the assignment never happens, so _filter keeps its previous value, no refilter
        /// runs, and the message goes to FilterError. The finally block always restores the cursor,
        /// and Statistics is raised in both cases.
        /// </summary>
        private void ApplyFilter()
        {
            FilterError = null;
            try
            {
                _filter = string.IsNullOrWhiteSpace(FilterText)
                    ? null
                    : Expressions.FilterExpression.Parse(FilterText);

                if (_filter != null)
                {
                    // Only a successfully parsed, non-blank filter is added to the MRU list.
                    AddMruFilter(FilterText);
                }

                Mouse.OverrideCursor = Cursors.Wait;
                FilterEvents();
                CollectionView = new CollectionViewSource { Source = _filteredData }.View;
            }
            catch (Exception ex)
            {
                FilterError = ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            RaisePropertyChanged(nameof(Statistics));
        }

        public IEnumerable<string> MruFilters => _mruFilterList;

        private void AddMruFilter(string filter)
        {
            // Change notification is raised only when MruList.Add reports true.
            if (_mruFilterList.Add(filter))
            {
                RaisePropertyChanged(() => MruFilters);
            }
        }

        public string FilterError
        {
            get => _filterError;
            set => Set(() => FilterError, ref _filterError, value);
        }

        public IEnumerable<string> MruSearches => _mruSearchList;

        internal void AddMruSearch(string search)
        {
            // Uses the same pattern as AddMruFilter, but for search strings.
            if (_mruSearchList.Add(search))
            {
                RaisePropertyChanged(() => MruSearches);
            }
        }

        public ObservableCollection<MetaDataViewModel> MetaDataFiles
        {
            get
            {
                if (_metaDataFiles == null)
                {
                    _metaDataFiles = new ObservableCollection<MetaDataViewModel>();
                    _metaDataFiles.CollectionChanged += MetaDataFilesOnCollectionChanged;
                }

                return _metaDataFiles;
            }
        }

        /// <summary>
        /// Rebuilds the registered project information after any change to the list. No files gives
        /// null, one file gives that file's information, and several files are combined in a
        /// MultiProjectInformation. Every loaded event is then told to refresh, and the properties
        /// that depend on metadata are notified.
        /// </summary>
        private void MetaDataFilesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IProjectInformation projectInformation = null;
            if (MetaDataFiles.Any())
            {
                if (MetaDataFiles.Count == 1)
                {
                    projectInformation = MetaDataFiles[0].ProjectInformation;
                }
                else
                {
                    projectInformation = new MetaData.MultiProjectInformation(MetaDataFiles.Select(b => b.ProjectInformation));
                }
            }

            // Also runs with null when the last metadata file is removed.
            _serviceProvider.RegisterService(projectInformation);

            if (Data != null)
            {
                foreach (LoggerEventViewModel ev in Data)
                {
                    ev.UpdateOnProjectInformationChanged();
                }
            }

            RaisePropertyChanged(() => HasMetaData);
            RaisePropertyChanged(() => IsSourceNameColumnVisible);
            RaisePropertyChanged(() => IsDestinationNameColumnVisible);
            RaisePropertyChanged(() => IsDatapointTypeColumnVisible);
        }

        /// <summary>
        /// True when the shared provider currently returns project information.
        /// </summary>
        public bool HasMetaData => _serviceProvider.GetService<IProjectInformation>() != null;

        /// <summary>
        /// A null parameter makes Open show the file dialog.
        /// </summary>
        public ICommand OpenCommand => _openCommand ?? (_openCommand = new RelayCommand<string>(f => Open(f)));

        /// <summary>
        /// Executable only while a load is running; it cancels the current load's source.
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => { _cancelSource?.Cancel(); }, () => IsLoading));

        public ICommand ApplyFilterCommand => _applyFilterCommand ?? (_applyFilterCommand = new RelayCommand(ApplyFilter));

        /// <summary>
        /// Shows the run-plugins control instead of running the plugins. It is enabled only when
        /// analysis plugins exist and data is loaded; RunAnalyzeCommand does the actual work.
        /// </summary>
        public ICommand AnalyzeCommand => _analyzeCommand ?? (_analyzeCommand = new RelayCommand(
                                              () =>
                                              {
                                                  PluginControl = new RunAnalyzePluginsControl();
                                              },
                                              () => HasAnalysisPlugins && (_data != null) && _data.Any()));

        public ICommand RunAnalyzeCommand => _runAnalyzeCommand ?? (_runAnalyzeCommand = new RelayCommand(RunAnalyze));

        /// <summary>
        /// Resets the output, then collects the events in the current view (filtered, in view
        /// order) and the selected subset of them. Each analysis plugin then runs in turn. An
        /// exception from one plugin is reported as an Error issue, and the loop moves on to the
        /// next plugin.
        /// </summary>
        private void RunAnalyze()
        {
            AnalyzeOutput = "";
            LoggerEvent[] events = _collectionView == null
                ? Array.Empty<LoggerEvent>()
                : _collectionView.Cast<LoggerEventViewModel>().Select(b => b.Event).ToArray();

            LoggerEvent[] selectedEvents = _collectionView == null
                ? Array.Empty<LoggerEvent>()
                : _collectionView.Cast<LoggerEventViewModel>().Where(b => b.IsSelected).Select(b => b.Event).ToArray();

            ReportImpl reporter = new ReportImpl(i =>
            {
                AnalyzeOutput += i.Message + Environment.NewLine;
            });

            foreach (AnalysisPluginViewModel plugin in AnalysisPlugins)
            {
                try
                {
                    plugin.Plugin.Analyze(events, selectedEvents, _serviceProvider, reporter);
                }
                catch (Exception ex)
                {
                    reporter.Report(plugin.Plugin, new AnalysisIssue(AnalysisIssueSeverity.Error, 0, "Plugin failed: {0}", ex.Message));
                }
            }
        }

        public string AnalyzeOutput
        {
            get => _analyzeOutput;
            set => Set(() => AnalyzeOutput, ref _analyzeOutput, value);
        }

        /// <summary>
        /// A null name opens a dialog. If it is still null, for example because no dialog service
        /// exists or the user gave no file, a completed task returns and nothing changes. Otherwise
        /// the old data is cleared, the previous load is cancelled, and a new task is built, wired
        /// to a continuation and started.
        /// </summary>
        internal Task Open(string fileName)
        {
            if (fileName == null)
            {
                if (_serviceProvider?.GetService<IDialogService>() is IDialogService ds)
                {
                    fileName = ds.ShowOpenFileDialog(string.Join("|", new[]
                    {
                        Resources.FileFilter_AllRecorderFiles,
                        Resources.FileFilter_TextFiles,
                        Resources.FileFilter_XmlFiles,
                        Resources.FileFilter_BinaryFiles
                    }), null);
                }
            }

            if (fileName == null)
            {
                return Task.CompletedTask;
            }

            // Clearing Data first empties the grid before the new file's events arrive.
            Data = null;
            _collectionView?.Refresh();

            // A load still running for the previous file is cancelled, and its queued chunks are dropped.
            _cancelSource?.Cancel();
            // The local copy is captured by the closures below so each callback can tell whether
            // its load is still the current one.
            CancellationTokenSource cancelSource = _cancelSource = new CancellationTokenSource();

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // The task body runs on the thread pool. Each chunk is posted at Background priority
            // to the dispatcher captured above, so Data is only touched on the UI thread. With
            // both bunch sizes at int.MaxValue, Load's count check is never reached, so the whole
            // file arrives as one chunk after reading ends.
            _loadTask = new Task(() =>
            {
                // The license is checked once per load, on the worker thread.
                bool licensed = Licensing.IsComponentLicenced("RECORDER");
                bool truncated = false;
                foreach (LoggerEvent[] chunk in Load(fileName, int.MaxValue, int.MaxValue, _serviceProvider, new LoadProgressImpl(this), cancelSource.Token))
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Background, new Action<LoggerEvent[]>(i =>
                    {
                        // Drops a chunk whose load has been replaced by a newer Open.
                        if (cancelSource != _cancelSource)
                        {
                            return;
                        }

                        if (Data == null)
                        {
                            // An unlicensed first chunk larger than 10000 events is cut to its
                            // first 10000, and truncated is set.
                            if (!licensed && i.Length > 10000)
                            {
                                Data = i.Select(e =>
                                {
                                    e.ServiceProvider = _serviceProvider;
                                    return new LoggerEventViewModel(e);
                                }).Take(10000).ToList();
                                truncated = true;
                            }
                            else
                            {
                                Data = i.Select(e =>
                                {
                                    e.ServiceProvider = _serviceProvider;
                                    return new LoggerEventViewModel(e);
                                }).ToList();
                            }
                        }
                        else
                        {
                            if (!licensed && (Data.Count + i.Length) > 10000)
                            {
                                if (!truncated)
                                {
                                    Data = i.Select(e =>
                                    {
                                        e.ServiceProvider = _serviceProvider;
                                        return new LoggerEventViewModel(e);
                                    }).Take(10000 - Data.Count).ToList();
                                    truncated = true;
                                }
                            }
                            else
                            {
                                // Appending in place bypasses the Data setter, so the existing
                                // view is refreshed below instead of being rebuilt.
                                Data.AddRange(i.Select(e =>
                                {
                                    e.ServiceProvider = _serviceProvider;
                                    return new LoggerEventViewModel(e);
                                }));
                            }

                            _collectionView?.Refresh();
                        }

                        // Recomputed here because AddRange does not go through the Data setter.
                        HasMultipleInterfaces = (_data.Count > 0) && _data.Any(b => b.Interface != _data[0].Interface);
                        if (truncated)
                        {
                            _serviceProvider.GetService<IDialogService>().ShowMessageBox(Properties.Resources.Demo_AnalyzeRestriction, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                        }
                    }), chunk);
                }
            }, _cancelSource.Token);

            // Runs on the synchronization context current when Open was called, and ignores
            // superseded loads. A fault stores the first inner exception's message in LoadError. A
            // cancellation thrown with the task's own token leaves the task Canceled rather than
            // Faulted, so no error is shown.
            _loadTask.ContinueWith(t =>
            {
                if (cancelSource != _cancelSource)
                {
                    return;
                }

                if (t.IsFaulted)
                {
                    LoadError = t.Exception.Flatten().InnerExceptions.First().Message;
                }

                RaisePropertyChanged(() => IsLoading);
                RaisePropertyChanged(nameof(Statistics));
                RaisePropertyChanged(() => AllUsedTags);
            }, TaskScheduler.FromCurrentSynchronizationContext());

            // State is reset before the task starts. _allUsedTags is cleared so the tag list is
            // rebuilt from the new Data on its next read.
            LoadError = null;
            LoadProgress = new AsyncProgressInfo("", -1);
            _allUsedTags = null;
            // Started only after the continuation is attached; IsLoading is then raised, now true.
            _loadTask.Start();
            RaisePropertyChanged(() => IsLoading);
            return _loadTask;
        }

        /// <summary>
        /// Lazy iterator: the reader opens on the first MoveNext and is disposed when enumeration
        /// ends, throws or is abandoned. Every event receives the provider. The first chunk holds
        /// firstBunchSize events and later chunks hold nextBunchSize events. The remainder is
        /// yielded after the reader closes, and a file with no events yields nothing.
        /// </summary>
        private static IEnumerable<LoggerEvent[]> Load(string fileName, int firstBunchSize, int nextBunchSize, IServiceProvider serviceProvider, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
        {
            var data = new List<LoggerEvent>();
            using (var reader = RecorderStreamReader.Create(fileName, serviceProvider))
            {
                var totalFileSize = new FileInfo(fileName).Length;
                long records = 0;
                double reportPercent = -1;
                int currentBunchSize = firstBunchSize;
                foreach (LoggerEvent ev in reader.Read())
                {
                    ev.ServiceProvider = serviceProvider;

                    // Reports at records 0, 1000, 2000 and so on. For example, reader position
                    // 2,500,000 in a 10,000,000-byte file gives 25 percent. A negative position
                    // keeps the last percent.
                    if ((progress != null) && ((records % 1000) == 0))
                    {
                        string m = String.Format(Properties.Resources.AnalyzePanel_ProcessingProgress, records);

                        var pos = reader.Position;
                        if (pos >= 0)
                        {
                            reportPercent = (100d * pos) / totalFileSize;
                        }

                        progress.Report(new AsyncProgressInfo(m, reportPercent));
                    }

                    // Throwing here unwinds the using block, which disposes the reader and ends
                    // the task with a cancellation.
                    cancel.ThrowIfCancellationRequested();

                    data.Add(ev);

                    records++;

                    if (data.Count >= currentBunchSize)
                    {
                        // ToArray copies the list, so the Clear below does not empty a chunk that
                        // has already been yielded.
                        yield return data.ToArray();
                        data.Clear();
                        currentBunchSize = nextBunchSize;
                    }
                }

                // A final report at 100 percent is sent once all records have been read, before
                // any leftover chunk is yielded.
                if (progress != null)
                {
                    var s = string.Format(Properties.Resources.AnalyzePanel_ProcessingProgress, records);
                    reportPercent = 100;
                    progress.Report(new AsyncProgressInfo(s, reportPercent));
                }
            }

            if (data.Any())
            {
                yield return data.ToArray();
            }
        }

        private ObservableCollection<string> _allUsedTags;

        /// <summary>
        /// Built lazily as the distinct tags of all events in Data, or empty when Data is null. It
        /// stays cached until Open resets it.
        /// </summary>
        public ObservableCollection<string> AllUsedTags
        {
            get
            {
                if (_allUsedTags == null)
                {
                    // The HashSet removes duplicate tags; the enumeration order of a HashSet is
                    // not defined.
                    _allUsedTags = new ObservableCollection<string>(new HashSet<string>(Data?.SelectMany(e => e.TagList) ?? Enumerable.Empty<string>()));
                }

                return _allUsedTags;
            }
        }

        /// <summary>
        /// Built from App.PluginManager. If there is no manager yet, the getter subscribes for its
        /// arrival and caches an empty list until AppOnPropertyChanged clears it. Each UI plugin
        /// gets delegates that read CollectionView at call time, so it sees the filter in effect
        /// when invoked, plus a callback that sets PluginControl.
        /// </summary>
        public IEnumerable<UIPluginViewModel> UIPlugins
        {
            get
            {
                if (_uiPlugins == null)
                {
                    if (Application.Current is App app)
                    {
                        if ((app.PluginManager == null) && !_listeningToPluginManagerChanges)
                        {
                            _listeningToPluginManagerChanges = true;
                            app.PropertyChanged += AppOnPropertyChanged;
                        }

                        _uiPlugins = app.PluginManager != null
                            ? app.PluginManager.GetPlugins(PluginType.UIPlugin)
                                 .OfType<IUIPlugin>()
                                 .Select(plugin => new UIPluginViewModel(plugin, () => _collectionView != null ? _collectionView.Cast<LoggerEventViewModel>().Select(b => b.Event) : Enumerable.Empty<LoggerEvent>(), () => _collectionView != null ? _collectionView.Cast<LoggerEventViewModel>().Where(b => b.IsSelected).Select(b => b.Event) : Enumerable.Empty<LoggerEvent>(), c => PluginControl = c, _serviceProvider)).ToList()
                            : new List<UIPluginViewModel>();
                    }
                    else
                    {
                        _uiPlugins = new List<UIPluginViewModel>();
                    }
                }

                return _uiPlugins;
            }
        }

        /// <summary>
        /// The control shown in the plugin area; setting it to null hides the area.
        /// </summary>
        public Control PluginControl
        {
            get => _pluginControl;
            set => Set(() => PluginControl, ref _pluginControl, value);
        }

        /// <summary>
        /// A new command instance is created on every read.
        /// </summary>
        public ICommand ClosePluginView => new RelayCommand(() => PluginControl = null);

        public bool HasUIPlugins => UIPlugins.Any();

        /// <summary>
        /// Same lazy pattern as UIPlugins, for analysis plugins; RunAnalyze iterates this list.
        /// </summary>
        public IEnumerable<AnalysisPluginViewModel> AnalysisPlugins
        {
            get
            {
                if (_analyzePlugins == null)
                {
                    if (Application.Current is App app)
                    {
                        if ((app.PluginManager == null) && !_listeningToPluginManagerChanges)
                        {
                            _listeningToPluginManagerChanges = true;
                            app.PropertyChanged += AppOnPropertyChanged;
                        }

                        _analyzePlugins = app.PluginManager != null
                            ? app.PluginManager.GetPlugins(PluginType.AnalysisPlugin).OfType<IAnalysisPlugin>().Select(plugin => new AnalysisPluginViewModel(plugin)).ToList()
                            : new List<AnalysisPluginViewModel>();
                    }
                    else
                    {
                        _analyzePlugins = new List<AnalysisPluginViewModel>();
                    }
                }

                return _analyzePlugins;
            }
        }

        public bool HasAnalysisPlugins => AnalysisPlugins.Any();

        /// <summary>
        /// Only the plugin getter read first subscribes, so a new plugin manager refreshes both lists.
        /// </summary>
        private void AppOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.PluginManager))
            {
                _uiPlugins = null;
                _analyzePlugins = null;
                RaisePropertyChanged(nameof(UIPlugins));
                RaisePropertyChanged(nameof(HasUIPlugins));
                RaisePropertyChanged(nameof(AnalysisPlugins));
                RaisePropertyChanged(nameof(HasAnalysisPlugins));
            }
        }

        /// <summary>
        /// Each column property reads and writes the hidden-column list, and its setter raises a
        /// change only when the list actually changed.
        /// </summary>
        public bool IsTimeColumnVisible
        {
            get => GetColumnVisibility("Time");
            set
            {
                if (SetColumnVisibility("Time", value))
                {
                    RaisePropertyChanged(() => IsTimeColumnVisible);
                }
            }
        }

        /// <summary>
        /// Applies only when there are multiple interfaces; otherwise the getter is false and the
        /// setter does nothing.
        /// </summary>
        public bool IsInterfaceColumnVisible
        {
            get => HasMultipleInterfaces && GetColumnVisibility("Interface");
            set
            {
                if (HasMultipleInterfaces && SetColumnVisibility("Interface", value))
                {
                    RaisePropertyChanged(() => IsInterfaceColumnVisible);
                }
            }
        }

        public bool IsSourceAddressColumnVisible
        {
            get => GetColumnVisibility("SourceAddress");
            set
            {
                if (SetColumnVisibility("SourceAddress", value))
                {
                    RaisePropertyChanged(() => IsSourceAddressColumnVisible);
                }
            }
        }

        /// <summary>
        /// Name columns need metadata. MetaDataFilesOnCollectionChanged raises this property when
        /// metadata comes or goes.
        /// </summary>
        public bool IsSourceNameColumnVisible
        {
            get => HasMetaData && GetColumnVisibility("SourceName");
            set
            {
                if (HasMetaData && SetColumnVisibility("SourceName", value))
                {
                    RaisePropertyChanged(() => IsSourceNameColumnVisible);
                }
            }
        }

        public bool IsDestinationAddressColumnVisible
        {
            get => GetColumnVisibility("DestinationAddress");
            set
            {
                if (SetColumnVisibility("DestinationAddress", value))
                {
                    RaisePropertyChanged(() => IsDestinationAddressColumnVisible);
                }
            }
        }

        public bool IsDestinationNameColumnVisible
        {
            get => HasMetaData && GetColumnVisibility("DestinationName");
            set
            {
                if (HasMetaData && SetColumnVisibility("DestinationName", value))
                {
                    RaisePropertyChanged(() => IsDestinationNameColumnVisible);
                }
            }
        }

        public bool IsHopCountColumnVisible
        {
            get => GetColumnVisibility("HopCount");
            set
            {
                if (SetColumnVisibility("HopCount", value))
                {
                    RaisePropertyChanged(() => IsHopCountColumnVisible);
                }
            }
        }

        public bool IsServiceColumnVisible
        {
            get => GetColumnVisibility("Service");
            set
            {
                if (SetColumnVisibility("Service", value))
                {
                    RaisePropertyChanged(() => IsServiceColumnVisible);
                }
            }
        }

        /// <summary>
        /// Also gated on metadata, like the name columns.
        /// </summary>
        public bool IsDatapointTypeColumnVisible
        {
            get => HasMetaData && GetColumnVisibility("DatapointType");
            set
            {
                if (HasMetaData && SetColumnVisibility("DatapointType", value))
                {
                    RaisePropertyChanged(() => IsDatapointTypeColumnVisible);
                }
            }
        }

        public bool IsFormattedValueColumnVisible
        {
            get => GetColumnVisibility("FormattedValue");
            set
            {
                if (SetColumnVisibility("FormattedValue", value))
                {
                    RaisePropertyChanged(() => IsFormattedValueColumnVisible);
                }
            }
        }

        public bool IsDataColumnVisible
        {
            get => GetColumnVisibility("Data");
            set
            {
                if (SetColumnVisibility("Data", value))
                {
                    RaisePropertyChanged(() => IsDataColumnVisible);
                }
            }
        }

        public bool IsRawDataColumnVisible
        {
            get => GetColumnVisibility("RawData");
            set
            {
                if (SetColumnVisibility("RawData", value))
                {
                    RaisePropertyChanged(() => IsRawDataColumnVisible);
                }
            }
        }

        public bool IsTagsColumnVisible
        {
            get => GetColumnVisibility("Tags");
            set
            {
                if (SetColumnVisibility("Tags", value))
                {
                    RaisePropertyChanged(() => IsTagsColumnVisible);
                }
            }
        }

        /// <summary>
        /// Space-separated names of hidden columns. A null setting hides HopCount and Tags by
        /// default. Every write saves the settings immediately.
        /// </summary>
        private string HiddenEventColumns
        {
            get => Settings.Default.HiddenEventColumns ?? "HopCount Tags";
            set
            {
                Settings.Default.HiddenEventColumns = value;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// A column is visible unless its exact, case-sensitive name appears in the list.
        /// </summary>
        private bool GetColumnVisibility(string name)
        {
            return !HiddenEventColumns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(name);
        }

        /// <summary>
        /// Returns true only when the list changed. Example: with "HopCount Tags" hidden, showing
        /// Tags saves "HopCount" and returns true; showing Tags again returns false and saves
        /// nothing.
        /// </summary>
        private bool SetColumnVisibility(string name, bool value)
        {
            var columnsList = HiddenEventColumns.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (value)
            {
                // Remove columns from hidden column list
                if (!columnsList.Remove(name))
                {
                    return false;
                }
            }
            else
            {
                // Add columns to hidden column list
                if (columnsList.Contains(name))
                {
                    return false;
                }

                columnsList.Add(name);
            }

            // Rejoining with single spaces also normalises any extra spaces in the stored value.
            HiddenEventColumns = string.Join(" ", columnsList);

            return true;
        }
    }
}
