/*
 * Drives a WPF panel that turns recorder files into other formats, merges them into one file,
 * exports them to a database table, or opens them in the analysis panel. Bound properties collect
 * inputs, target, format, columns, filter, project metadata and connection settings, and raise
 * change notifications for the values derived from them. ConvertCommand runs Convert, which builds
 * a per-run service provider and filter and then dispatches on Operation. Each path opens one
 * reader per input, optionally adds the analysis panel's filtered events, merges them through
 * MergeReader on a worker task, and reports progress back through the UI dispatcher.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Extensions.DependencyInjection;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine.MetaData;
using Lorvinor.Recorder.Evaluation.Expressions;
using Lorvinor.Recorder.Evaluation.Serialization;
using Lorvinor.Recorder.RecorderUI.Properties;
using Lorvinor.Recorder.RecorderUI.Service;
using Lorvinor.Recorder.RecorderUI.UI;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lorvinor.Recorder.Evaluation;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
	public class ConvertPanelViewModel : ViewModelBase
	{
		/// <summary>
		/// Progress sink passed to ConvertCommand; the worker tasks call Report, and it hands each
		/// value over to the view model's ConvertProgress property.
		/// </summary>
		private class ConvertProgressImpl : IProgress<AsyncProgressInfo>
		{
			private readonly ConvertPanelViewModel _vm;

			public ConvertProgressImpl(ConvertPanelViewModel vm)
			{
				_vm = vm;
			}

			public void Report(AsyncProgressInfo value)
			{
				// Posts the assignment asynchronously to the dispatcher captured in the
				// constructor, so the bound property changes on the UI thread and the worker does
				// not wait for it.
				_vm._dispatcher.BeginInvoke((Action<AsyncProgressInfo >) (p => _vm.ConvertProgress = p), value);
			}
		}

		private static readonly ILog _log = LogManager.GetLogger(typeof(ConvertPanelViewModel));
		/// <summary>
		/// Separator choices for text output (tab, comma, semicolon), each paired with its display
		/// label; the first entry, tab, is the default.
		/// </summary>
		private static readonly SeparatorViewModel[] _separators = new[]
		                                                           {
			                                                           new SeparatorViewModel('\t', string.Concat("(", Resources.Separator_Tab, ")")),
			                                                           new SeparatorViewModel(',', string.Concat(", (", Resources.Separator_Comma, ")")),
			                                                           new SeparatorViewModel(';', string.Concat("; (", Resources.Separator_Semicolon, ")"))
		                                                           };
        private readonly ServiceProviderImpl _serviceProvider;
        private readonly Dispatcher _dispatcher;
		private string _baseInputDir;
		private ObservableCollection<FileInfo> _inputFiles;
		private FileFormat _format = FileFormat.Text;
		/// <summary>
		/// Starts outside the named members, so the constructor's assignment of ConvertIndividual
		/// counts as a change and raises the notifications for the dependent properties.
		/// </summary>
		private ConvertOperation _operation = (ConvertOperation) (-1);
		private string _targetDir;
		private string _targetFile;
		private DatabaseProviderViewModel[] _databaseProviders;
		private DatabaseProviderViewModel _databaseProvider;
		private string _connectionString;
		private string _databaseTable = "Recorder";
		private DbConnectionStringBuilder _connectionStringBuilder;
		private MruList _mruConnectionStrings;
		private ICommand _setConnectionStringCommand;
		private AsyncCommand<object> _convertCommand;
		private SeparatorViewModel _separator = _separators[0];
		private AsyncProgressInfo _convertProgress;
		private ICommand _addInputFilesCommand;
		private ICommand _addInputFolderCommand;
		private ObservableCollection<ColumnViewModel> _columns;
		private string _filterText;
		private ObservableCollection<MetaDataViewModel> _metaDataFiles;
		private bool _removeDuplicates = true;
		private bool _inputDataFromAnalysisPanel;

		public ConvertPanelViewModel() : this(null)
		{
		}

		public ConvertPanelViewModel(IServiceProvider serviceProvider)
		{
			// Wraps the given provider, which may be null when the parameterless constructor is
			// used.
			_serviceProvider = new ServiceProviderImpl(serviceProvider);
			// Captures the creating thread's dispatcher; ConvertProgressImpl uses it to marshal
			// progress reports back.
			_dispatcher = Dispatcher.CurrentDispatcher;
			Operation = ConvertOperation.ConvertIndividual;
			// First throws if no database provider could be created, so construction needs at
			// least one.
			DatabaseProvider = DatabaseProviders.First();
		}

		public ObservableCollection<FileInfo> InputFiles
		{
			get
			{
				// Created on first access, and the handler is attached at that point, so every add
				// or remove recomputes BaseInputDir.
				if (_inputFiles == null)
				{
					_inputFiles = new ObservableCollection<FileInfo>();
					_inputFiles.CollectionChanged += InputFilesOnCollectionChanged;
				}

				return _inputFiles;
			}
		}

		public string BaseInputDir
		{
			get => _baseInputDir;
			set => Set(() => BaseInputDir, ref _baseInputDir, value);
		}

		public bool InputDataFromAnalysisPanel
		{
			get => _inputDataFromAnalysisPanel;
			set => Set(() => InputDataFromAnalysisPanel, ref _inputDataFromAnalysisPanel, value);
		}

		public ConvertOperation Operation
		{
			get => _operation;
			set
			{
				// IsTargetText, HasTargetConfigurableColumns and ColumnsTarget are computed from
				// Operation and Format, so a change to either one notifies all three.
				if (Set(() => Operation, ref _operation, value))
				{
					RaisePropertyChanged(() => IsTargetText);
					RaisePropertyChanged(() => HasTargetConfigurableColumns);
					RaisePropertyChanged(() => ColumnsTarget);
				}
			}
		}

		/// <summary>
		/// Rebuilt on every read; Auto is left out, and each label comes from the resource key
		/// "EnumName_FileFormat_&lt;value&gt;", falling back to the enum name.
		/// </summary>
		public KeyValuePair<FileFormat, string>[] Formats => Enum.GetValues(typeof(FileFormat))
			.Cast<FileFormat>()
			.Where(v => v != FileFormat.Auto)
			.Select(v => new KeyValuePair<FileFormat, string>(v, Resources.ResourceManager.GetString("EnumName_FileFormat_" + v) ?? v.ToString()))
			.ToArray();

		public FileFormat Format
		{
			get => _format;
			set
			{
				if (Set(() => Format, ref _format, value))
				{
					RaisePropertyChanged(() => IsTargetText);
					RaisePropertyChanged(() => HasTargetConfigurableColumns);
					RaisePropertyChanged(() => ColumnsTarget);
				}
			}
		}

		public bool IsTargetText
		{
			get
			{
				// True only for the two file-writing operations with Text format; only then do
				// columns and separator apply to a file.
				return (Operation == ConvertOperation.ConvertIndividual || Operation == ConvertOperation.Combine) && Format == FileFormat.Text;
			}
		}

		public bool HasTargetConfigurableColumns
		{
			get
			{
				return IsTargetText || Operation == ConvertOperation.ExportToDatabase;
			}
		}

		public ColumnsControlTarget ColumnsTarget
		{
			get
			{
				// Returns Database whenever the target is not text, including operations where
				// HasTargetConfigurableColumns is false.
				return IsTargetText ? ColumnsControlTarget.Text : ColumnsControlTarget.Database;
			}
		}

		public string TargetDir
		{
			get => _targetDir;
			set => Set(() => TargetDir, ref _targetDir, value);
		}

		public string TargetFile
		{
			get => _targetFile;
			set
			{
				// The extension of the chosen file sets Format: .xml gives Xml, .txt or .csv gives
				// Text, and anything else, including no extension, gives Binary.
				if (Set(() => TargetFile, ref _targetFile, value) && value != null)
				{
					var ext = Path.GetExtension(value);
					if (ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
					{
						Format = FileFormat.Xml;
					}
					else if (ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) || ext.Equals(".csv", StringComparison.OrdinalIgnoreCase))
					{
						Format = FileFormat.Text;
					}
					else
					{
						Format = FileFormat.Binary;
					}
				}
			}
		}

		public DatabaseProviderViewModel[] DatabaseProviders
		{
			get
			{
				if (_databaseProviders == null)
				{
					// Built once from the provider enum minus Memory; a provider whose DbProvider
					// cannot be created throws, is mapped to null and is dropped.
					_databaseProviders = Enum.GetValues(typeof(DatabaseProvider))
					                         .Cast<DatabaseProvider>()
					                         .Except(new[] {Lorvinor.Recorder.Core.Serialization.DatabaseProvider.Memory})
					                         .Select(v =>
					                                 {
						                                 try
						                                 {
							                                 return new DatabaseProviderViewModel(DbProvider.FromProviderType(v));
						                                 }
						                                 catch
						                                 {
							                                 return null;
						                                 }
					                                 })
					                         .Where(v => v != null)
					                         .ToArray();
				}

				return _databaseProviders;
			}
		}

		public DatabaseProviderViewModel DatabaseProvider
		{
			get => _databaseProvider;
			set
			{
				if (Set(() => DatabaseProvider, ref _databaseProvider, value))
				{
					// Switching providers replaces the builder and copies its default connection
					// string into ConnectionString.
					ConnectionStringBuilder = value.CreateConnectionStringBuilder();
					ConnectionString = _connectionStringBuilder?.ConnectionString;
				}
			}
		}

		public string ConnectionString
		{
			get => _connectionString;
			set
			{
				if (Set(() => ConnectionString, ref _connectionString, value))
				{
					// Pushes the text into the builder so its per-key properties follow the
					// string.
					_connectionStringBuilder.ConnectionString = value;
				}
			}
		}

		public DbConnectionStringBuilder ConnectionStringBuilder
		{
			get => _connectionStringBuilder;
			private set
			{
				_connectionStringBuilder = value;
				RaisePropertyChanged(() => ConnectionStringBuilder);
				// Dropping the cached list makes MruConnectionStrings reload it under the new
				// provider's key on next read.
				_mruConnectionStrings = null;
				RaisePropertyChanged(() => MruConnectionStrings);
			}
		}

		/// <summary>
		/// Called when a builder property is edited; it writes the field directly instead of using
		/// the setter, so the string is not pushed back into the builder it came from.
		/// </summary>
		internal void ConnectionStringPropertyValueChanged()
		{
			_connectionString = ConnectionStringBuilder.ConnectionString;
			RaisePropertyChanged(() => ConnectionString);
		}

		public IEnumerable<string> MruConnectionStrings
		{
			get
			{
				if (_mruConnectionStrings == null && DatabaseProvider != null)
				{
					// The MRU history is stored per provider key, so each provider keeps its own
					// recent connection strings.
					_mruConnectionStrings = new MruList($"MruConnectionStrings_{DatabaseProvider.Key}");
				}
				return _mruConnectionStrings;
			}
		}

		private void AddMruConnectionString(string connectionString)
		{
			// Notifies only when Add reports a change to the list.
			if (_mruConnectionStrings.Add(connectionString))
			{
				RaisePropertyChanged(() => MruConnectionStrings);
			}
		}

		public ICommand SetConnectionStringCommand => _setConnectionStringCommand ?? (_setConnectionStringCommand = new RelayCommand<string>(b => ConnectionString = b));

		public string DatabaseTable
		{
			get => _databaseTable;
			set => Set(() => DatabaseTable, ref _databaseTable, value);
		}

		public ObservableCollection<MetaDataViewModel> MetaDataFiles
		{
			get
			{
				if (_metaDataFiles == null)
				{
					_metaDataFiles = new ObservableCollection<MetaDataViewModel>();
					// The summary is recomputed from the file names whenever the collection
					// changes.
					_metaDataFiles.CollectionChanged += (sender, args) => RaisePropertyChanged(() => MetaDataFilesSummary);
				}
				return _metaDataFiles;
			}
		}

		public string MetaDataFilesSummary
		{
			get
			{
				if (_metaDataFiles == null)
					return "";
				return String.Join(", ", _metaDataFiles.Select(b => b.FileName));
			}
		}

		public bool RemoveDuplicates
		{
			get { return _removeDuplicates; }
			set { Set(() => RemoveDuplicates, ref _removeDuplicates, value); }
		}

		public string FilterText
		{
			get => _filterText;
			set => Set(() => FilterText, ref _filterText, value);
		}

		/// <summary>
		/// Recent filters are read from and written to the MruFilters setting through these two
		/// delegates.
		/// </summary>
		private readonly MruList _mruFilterList = new MruList(s => s.MruFilters, (s, v) => s.MruFilters = v);

		public IEnumerable<string> MruFilters => _mruFilterList;

		private void AddMruFilter(string filter)
		{
			if (_mruFilterList.Add(filter))
			{
				RaisePropertyChanged(() => MruFilters);
			}
		}

		public ICommand AddInputFilesCommand => _addInputFilesCommand ?? (_addInputFilesCommand = new RelayCommand<IEnumerable<string>>(AddInputFiles));

		public ICommand AddInputFolderCommand => _addInputFolderCommand ?? (_addInputFolderCommand = new RelayCommand<string>(AddInputFolder));

		public AsyncProgressInfo ConvertProgress
		{
			get => _convertProgress;
			set => Set(() => ConvertProgress, ref _convertProgress, value);
		}

		/// <summary>
		/// Created once; the command runs Convert with a ConvertProgressImpl and uses CanConvert to
		/// enable it.
		/// </summary>
		public AsyncCommand<object> ConvertCommand => _convertCommand ?? (_convertCommand = AsyncCommand.Create(Convert, new ConvertProgressImpl(this), CanConvert));

		public SeparatorViewModel[] Separators => _separators;

		public SeparatorViewModel Separator
		{
			get => _separator;
			set => Set(() => Separator, ref _separator, value);
		}

		public ObservableCollection<ColumnViewModel> Columns
		{
			get
			{
				if (_columns == null)
				{
					_columns = new ObservableCollection<ColumnViewModel>();
					// Handler is attached before the default columns are added, so those columns
					// are hooked too; added columns get a PropertyChanged handler so selection or
					// caption edits refresh ColumnsSummary.
					_columns.CollectionChanged += (sender, args) =>
					                              {
						                              if (args.Action == NotifyCollectionChangedAction.Add)
						                              {
							                              foreach (var v in args.NewItems.Cast<ColumnViewModel>())
							                              {
								                              v.PropertyChanged += (sender1, args2) => RaisePropertyChanged(() => ColumnsSummary);
							                              }
						                              }
						                              RaisePropertyChanged(() => ColumnsSummary);
					                              };
					// Default columns are looked up by name among the root properties; First
					// throws if a name is not found.
					var p = LoggerEventPropertyViewModel.RootsForColumns.First(b => b.Name == "ShortEventTypeName");
					_columns.Add(new ColumnViewModel(p, new ColumnSpecification(p.Path, null, Resources.ConvertPanel_Options_Column_EventType, DbType.String)
					                                    {
						                                    MaxLength = p.MaxLength,
						                                    IsNullable = false
					                                    }, true));
					p = LoggerEventPropertyViewModel.RootsForColumns.First(b => b.Name == "LocalTimestamp");
					// Timestamp column uses the format string "yyyy-MM-dd HH:mm:ss.fff", for
					// example 2020-01-31 14:05:09.123 in text output.
					_columns.Add(new ColumnViewModel(p, new ColumnSpecification(p.Path, "yyyy-MM-dd HH:mm:ss.fff", Resources.ConvertPanel_Options_Column_Time, DbType.DateTime)
					                                    {
						                                    IsNullable = false
					                                    }, true));
					p = LoggerEventPropertyViewModel.RootsForColumns.First(b => b.Name == "FormattedData");
					_columns.Add(new ColumnViewModel(p, new ColumnSpecification(p.Path, null, Resources.ConvertPanel_Options_Column_Data, DbType.String)
					                                    {
						                                    MaxLength = p.MaxLength
					                                    }, true));
					p = LoggerEventPropertyViewModel.RootsForColumns.First(b => b.Name == "Interface");
					_columns.Add(new ColumnViewModel(p, new ColumnSpecification(p.Path, null, Resources.ConvertPanel_Options_Column_Interface, DbType.String)
					                                    {
						                                    MaxLength = p.MaxLength
					                                    }, true));
				}

				return _columns;
			}
		}

		public string ColumnsSummary
		{
			get
			{
				if (_columns == null)
					return "";
				// Lists the captions of the selected columns only, joined by ", ".
				return String.Join(", ", _columns.Where(b => b.IsSelected).Select(b => b.Caption));
			}
		}

		/// <summary>
		/// A null folder opens a folder browser; a cancelled dialog or a missing dialog service
		/// leaves the list unchanged.
		/// </summary>
		public void AddInputFolder(string folder)
		{
			if (folder == null)
			{
				var ds = _serviceProvider.GetService<IDialogService>();
				if (ds != null)
				{
					folder = ds.ShowFolderBrowserDialog(null);
				}
			}
			if (folder == null)
				return;
			AddInputFiles(new[] {folder});
		}

		/// <summary>
		/// Null input opens a multi-file dialog; each returned path is either recursed into as a
		/// folder or added as one file.
		/// </summary>
		public void AddInputFiles(IEnumerable<string> files)
		{
			if (files == null)
			{
				var ds = _serviceProvider.GetService<IDialogService>();
				if (ds != null)
				{
					files = ds.ShowOpenFilesDialog(String.Join("|", Resources.FileFilter_AllRecorderFiles, Resources.FileFilter_TextFiles, Resources.FileFilter_XmlFiles, Resources.FileFilter_BinaryFiles), null);
				}
			}
			if (files == null)
				return;
			foreach (var file in files)
			{
				if (Directory.Exists(file))
				{
					// Folders are searched through all subdirectories and only recognised recorder
					// files are passed to the recursive call.
					AddInputFiles(Directory.EnumerateFiles(file, "*.*", SearchOption.AllDirectories)
					                       .Where(b => IsRecorderFile(b)));
				}
				else if (File.Exists(file) && IsRecorderFile(file) && !InputFiles.Any(b => b.FullName.Equals(file, StringComparison.OrdinalIgnoreCase)))
				{
					// A file is added only if it exists, is recognised, and its path is not
					// already listed, compared case-insensitively.
					InputFiles.Add(new FileInfo(file));
				}
			}
		}

		/// <summary>
		/// Computes the deepest folder shared by all inputs by walking each file's directory up
		/// until it prefixes the running result; the result is null for an empty list.
		/// </summary>
		private void InputFilesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			string dir = null;
			foreach (var fi in InputFiles)
			{
				if (dir == null)
				{
					dir = fi.DirectoryName;
				}
				else
				{
					var dir2 = fi.DirectoryName;
					while (dir2 != null)
					{
						// Example: running result C:\logs\a and file folder C:\logs\b; C:\logs\b\
						// is not a prefix, so the walk moves to C:\logs, which is, giving C:\logs.
						if ((dir + Path.DirectorySeparatorChar).StartsWith(dir2 + Path.DirectorySeparatorChar))
							break;
						dir2 = Path.GetDirectoryName(dir2);
					}
					dir = dir2;
				}
			}
			BaseInputDir = dir;
		}

		/// <summary>
		/// Any exception while probing, such as a missing or locked file, counts as not a recorder
		/// file; Auto means the format was not recognised.
		/// </summary>
		private static bool IsRecorderFile(string path)
		{
			try
			{
				return RecorderStreamReader.GetFileFormat(path) != FileFormat.Auto;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task Convert(IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			// Only the selected columns are passed on; Binary and Xml targets later discard them.
			var columns = Columns.Where(b => b.IsSelected).Select(b => b.Column).ToArray();

			// Per-run provider wrapping the panel's provider, into which this run's project
			// information is registered.
			ServiceProviderImpl serviceProvider = new ServiceProviderImpl(_serviceProvider);

			IProjectInformation meta = null;
			// No metadata files registers null, one registers its project information directly,
			// and several are combined in a MultiProjectInformation.
			if (MetaDataFiles.Any())
			{
				if (MetaDataFiles.Count == 1)
				{
					meta = MetaDataFiles[0].ProjectInformation;
				}
				else
				{
					meta = new MultiProjectInformation(MetaDataFiles.Select(b => b.ProjectInformation));
				}
			}
			serviceProvider.RegisterService(meta);

			Func<LoggerEvent, bool> filter = null;
			Exception ex = null;
			if (!string.IsNullOrWhiteSpace(FilterText))
			{
				try
				{
					// A filter is added to the recent-filters list only if it parses.
					filter = FilterExpression.Parse(FilterText);
					AddMruFilter(FilterText);
				}
				catch (Exception e)
				{
					ex = e;
				}
			}
			if (ex != null)
			{
				// Awaiting the faulted task rethrows the parse error, so a bad filter ends Convert
				// before any operation starts.
				await Task.FromException(ex);
			}

			switch (Operation)
			{
				case ConvertOperation.ConvertIndividual:
					await ConvertIndividual(columns, filter, serviceProvider, progress, cancel);
					break;
				case ConvertOperation.Combine:
					await MergeToFile(columns, filter, serviceProvider, progress, cancel);
					break;
				case ConvertOperation.ExportToDatabase:
					await ExportToDatabase(columns, filter, serviceProvider, progress, cancel);
					break;
				case ConvertOperation.DisplayInAnalysisPanel:
					await DisplayInAnalysisPanel(columns, filter, serviceProvider, progress, cancel);
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Converts every input to its own file under TargetDir, mirroring its path below
		/// BaseInputDir and swapping the extension for the chosen format.
		/// </summary>
		private async Task ConvertIndividual(ColumnSpecification[] columns, Func<LoggerEvent, bool> filter, ServiceProviderImpl serviceProvider, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			string ext;
			var baseInputDir = BaseInputDir;
			var targetDir = TargetDir;
			switch (Format)
			{
				case FileFormat.Binary:
					ext = ".bin";
					columns = null;
					break;
				case FileFormat.Text:
					ext = ".txt";
					break;
				case FileFormat.Xml:
					ext = ".xml";
					columns = null;
					break;
				default:
					ext = ".txt";
					break;
			}

			// When enabled, the analysis panel's filtered events are merged into every output
			// file, not only one of them.
			List<LoggerEvent> additionalData = null;
			if (InputDataFromAnalysisPanel)
			{
				var analysisPanel = _serviceProvider.GetService<AnalyzePanelViewModel>();
				if (analysisPanel != null && analysisPanel.FilteredData != null && analysisPanel.FilteredData.Any())
				{
					additionalData = analysisPanel.FilteredData.Select(v => v.Event).ToList();
				}
			}

			// All files run at once via Task.WhenAll; a null progress is passed, so no per-file
			// progress is reported.
			var res = await Task.WhenAll(InputFiles.Select(inputFile =>
			                                    MergeToFile(
				                                    new[]
				                                    {
					                                    inputFile.FullName
				                                    },
				                                    additionalData,
				                                    ConstructOutputFile(inputFile.FullName, baseInputDir, targetDir, ext),
				                                    serviceProvider,
				                                    filter,
				                                    _removeDuplicates,
				                                    columns,
				                                    _separator.Separator,
				                                    null,
				                                    cancel
			                                    ))).ConfigureAwait(false);
			// A false result means the unlicensed event cap was hit for at least one file.
			if (!res.All(b => b))
			{
				await Task.FromException(new Exception(Resources.Demo_ConvertOutputRestriction));
			}
		}

		/// <summary>
		/// Merges all inputs into TargetFile; a relative name is resolved against BaseInputDir when
		/// that is known.
		/// </summary>
		private async Task MergeToFile(ColumnSpecification[] columns, Func<LoggerEvent, bool> filter, ServiceProviderImpl serviceProvider, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			var inputFiles = InputFiles.Select(b => b.FullName).ToArray();
			var outputFile = TargetFile;
			if (!Path.IsPathRooted(outputFile))
			{
				var dir = BaseInputDir;
				if (dir != null)
					outputFile = Path.Combine(dir, outputFile);
			}
			if (File.Exists(outputFile))
			{
				var ds = _serviceProvider.GetService<IDialogService>();
				if (ds != null)
				{
					// Choosing Cancel on the overwrite prompt returns quietly without writing;
					// with no dialog service the file is overwritten without asking.
					if (ds.ShowMessageBox(string.Format(Resources.Message_FileExists, outputFile), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.Cancel)
						return;
				}

				// An output file that is also an input is replaced only after the merge has read it.
				if (!inputFiles.Any(f => f.Equals(outputFile, StringComparison.OrdinalIgnoreCase)))
					File.Delete(outputFile);
			}

			List<LoggerEvent> additionalData = null;
			if (InputDataFromAnalysisPanel)
			{
				var analysisPanel = _serviceProvider.GetService<AnalyzePanelViewModel>();
				if (analysisPanel != null && analysisPanel.FilteredData != null && analysisPanel.FilteredData.Any())
				{
					additionalData = analysisPanel.FilteredData.Select(v => v.Event).ToList();
				}
			}

			// The writer opens with CreateNew, so an existing output must already be gone, unless
			// it is also an input, in which case the static MergeToFile writes to a temp file and
			// replaces it afterwards.
			if (!await MergeToFile(inputFiles, additionalData, outputFile, serviceProvider, filter, _removeDuplicates, columns, _separator.Separator, progress, cancel))
			{
				await Task.FromException(new Exception(Resources.Demo_ConvertOutputRestriction));
			}
			// Cleared only when the merge finished without throwing.
			InputDataFromAnalysisPanel = false;
		}

		/// <summary>
		/// Collects UI state on the calling thread, then runs the export itself on a worker task.
		/// </summary>
		private Task ExportToDatabase(ColumnSpecification[] columns, Func<LoggerEvent, bool> filter, ServiceProviderImpl serviceProvider, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			var provider = DatabaseProvider.Provider;
			if (provider == null)
				throw new NotSupportedException();

			// The connection string is remembered before the export starts, so it stays in the
			// list even if the export then fails.
			AddMruConnectionString(ConnectionString);
			var inputFiles = InputFiles.Select(b => b.FullName).ToArray();

			List<LoggerEvent> additionalData = null;
			if (InputDataFromAnalysisPanel)
			{
				var analysisPanel = _serviceProvider.GetService<AnalyzePanelViewModel>();
				if (analysisPanel != null && analysisPanel.FilteredData != null && analysisPanel.FilteredData.Any())
				{
					additionalData = analysisPanel.FilteredData.Select(v => v.Event).ToList();
				}
			}

			return Task.Run(() => ExportToDatabase(inputFiles, additionalData, provider, columns, filter, serviceProvider, progress, cancel));
		}

		/// <summary>
		/// Streams the merged, optionally deduplicated events into the table through
		/// ConfigurableColumnsDatabaseWriter; the filter is handed to the writer instead of being
		/// tested in this loop.
		/// </summary>
		private void ExportToDatabase(string[] inputFiles,
		                              List<LoggerEvent> additionalData,
		                              DbProvider provider,
		                              ColumnSpecification[] columns,
		                              Func<LoggerEvent, bool> filter,
		                              IServiceProvider serviceProvider,
		                              IProgress<AsyncProgressInfo> progress,
		                              CancellationToken cancel)
		{
			using (var dbWriter = new ConfigurableColumnsDatabaseWriter(provider, ConnectionString, DatabaseTable, columns, filter, serviceProvider))
			{
				// Passes GetDatabasePassword as a callback rather than a password.
				dbWriter.Open(GetDatabasePassword);

				bool testVersion = false;
				using (var writeScope = dbWriter.BeginWrite())
				{
					long totalLength = 0;
					if (progress != null)
					{
						// Total input size in bytes is the denominator for the percentage; it is
						// only computed when progress is reported.
						totalLength = inputFiles.Sum(f => new FileInfo(f).Length);
					}

					var readers = new List<IRecorderReader>();
					// If opening any input fails, the readers already opened are disposed before
					// the exception propagates.
					try
					{
						foreach (string f in inputFiles)
						{
							readers.Add(RecorderStreamReader.Create(f, serviceProvider));
						}
					}
					catch
					{
						foreach (var r in readers)
						{
							r.Dispose();
						}
						throw;
					}

					if (additionalData != null)
					{
						readers.Add(new RecorderObjectReader(additionalData, false));
					}

					// Third argument is 1000 when RemoveDuplicates is on and 0 otherwise.
					using (var reader = new MergeReader(readers, null, RemoveDuplicates ? 1000 : 0))
					{
						long c = 0;
						double nextProgress = -1;
						if (progress != null)
						{
							string message = string.Format(Resources.ConvertPanel_ProcessingProgress, 0);
							nextProgress = 0;
							progress.Report(new AsyncProgressInfo(message, nextProgress));
						}

						foreach (LoggerEvent ev in reader.Read())
						{
							// Progress is reported every 1000 written events, as the summed stream
							// position over total bytes; for example 5,000,000 of 20,000,000 bytes
							// gives 25. A negative position keeps the previous percentage.
							if (progress != null && (c % 1000) == 0)
							{
								string message = string.Format(Resources.ConvertPanel_ProcessingProgress, c);
								long l = readers.OfType<RecorderStreamReader>().Sum(r => r.Position);
								if (l >= 0)
								{
									nextProgress = 100.0 * l / totalLength;
								}
								progress.Report(new AsyncProgressInfo(message, nextProgress));
							}
							cancel.ThrowIfCancellationRequested();

							try
							{
								dbWriter.Write(writeScope, ev);
							}
							catch (NotLicensedException)
							{
								testVersion = true;
								break;
							}
							c++;
						}

						if (progress != null)
						{
							string message = string.Format(Resources.ConvertPanel_ProcessingProgress, c);
							nextProgress = 100.0;
							progress.Report(new AsyncProgressInfo(message, nextProgress));
						}
					}
					if (testVersion)
					{
						throw new NotLicensedException(Resources.Demo_ConvertOutputRestriction);
					}
				}
			}
		}

		/// <summary>
		/// Returns the entered password as a plain string, or null when there is no dialog service
		/// or the dialog was not confirmed.
		/// </summary>
		private string GetDatabasePassword()
		{
			var ds = _serviceProvider.GetService<IDialogService>();
			if (ds != null)
			{
				var vm = new PasswordDialogViewModel();
				if (ds.ShowDialog(vm, typeof(PasswordDialog)) == true && vm.Password != null)
				{
					// Copies the SecureString into an unmanaged buffer to build the managed
					// string, then zeroes and frees the buffer.
					IntPtr unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(vm.Password);
					string s = Marshal.PtrToStringUni(unmanagedString);
					Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
					return s;
				}
			}

			return null;
		}

		/// <summary>
		/// Opens the chosen data in the analysis panel, directly when possible and otherwise
		/// through a merged temporary file.
		/// </summary>
		private async Task DisplayInAnalysisPanel(ColumnSpecification[] columns, Func<LoggerEvent, bool> filter, ServiceProviderImpl serviceProvider, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			var analysisPanel = _serviceProvider.GetService<AnalyzePanelViewModel>();
			if (analysisPanel == null)
				return;

			var inputFiles = InputFiles.Select(b => b.FullName).ToArray();
			List<LoggerEvent> additionalData = null;
			if (InputDataFromAnalysisPanel)
			{
				if (analysisPanel.FilteredData != null && analysisPanel.FilteredData.Any())
				{
					additionalData = analysisPanel.FilteredData.Select(v => v.Event).ToList();
				}
			}

			if (inputFiles.Length == 0 && additionalData == null)
				return;

			// Fast path: one file with no extra events, no filter and no deduplication is opened
			// as is, without merging.
			if (inputFiles.Length == 1 && additionalData == null && filter == null && !_removeDuplicates)
			{
				await analysisPanel.Open(inputFiles[0]);
				return;
			}

			// Random temp name in the temp folder; its .bin extension is what
			// FileFormatFromFileName sees in MergeToFile.
			var targetFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");

			try
			{
				if (!await MergeToFile(inputFiles, additionalData, targetFile, serviceProvider, filter, _removeDuplicates, columns, _separator.Separator, progress, cancel))
				{
					await Task.FromException(new Exception(Resources.Demo_ConvertOutputRestriction));
				}
				await analysisPanel.Open(targetFile);
				var aps = _serviceProvider.GetService<IActivePanelService>();
				if (aps != null)
				{
					aps.ActivePanelName = "AnalyzePanel";
				}
			}
			finally
			{
				// The temporary file is deleted once Open has completed or failed.
				if (File.Exists(targetFile))
				{
					File.Delete(targetFile);
				}
			}
			InputDataFromAnalysisPanel = false;
		}

		/// <summary>
		/// Text output creates the target folder first, which ConvertIndividual needs for mirrored
		/// subfolders; both branches open with CreateNew, which fails if the file already exists.
		/// </summary>
		private static RecorderStreamWriter CreateWriter(string path, FileFormat fileFormat, IServiceProvider serviceProvider)
		{
			if (fileFormat == FileFormat.Text)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				return new ConfigurableColumnsTextWriter(path, serviceProvider, FileMode.CreateNew);
			}
			return RecorderStreamWriter.Create(path, serviceProvider, fileFormat, FileMode.CreateNew);
		}

		/// <summary>
		/// Reads, merges, filters and writes on a worker task and returns false when the unlicensed
		/// event cap cut the output short.
		/// </summary>
		private static Task<bool> MergeToFile(string[] inputFiles, List<LoggerEvent> additionalData, string outputFile, IServiceProvider serviceProvider, Func<LoggerEvent, bool> filter, bool removeDuplicates, ColumnSpecification[] columns, char separator, IProgress<AsyncProgressInfo> progress, CancellationToken cancel)
		{
			return Task.Run(() =>
			                {
				                bool isLicensed = Licensing.IsComponentLicenced("RECORDER");
				                bool testVersion = false;

				                bool hasWritten = false;
				                string tempFile = null;
				                // When the output is also one of the inputs, writing goes to a
				                // temp file so the input can still be read; the output is replaced
				                // after the writer closes.
				                if (inputFiles.Any(f => f.Equals(outputFile, StringComparison.OrdinalIgnoreCase)))
				                {
					                tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				                }

				                try
				                {
					                // The format comes from the output file name, not from the
					                // Format property; the temp path has no extension, so
					                // outputFile is used for this.
					                using (RecorderStreamWriter outputWriter = CreateWriter(tempFile ?? outputFile, RecorderStreamWriter.FileFormatFromFileName(outputFile), serviceProvider))
					                {
						                // From here on a failure may have left a partial output
						                // behind, which the catch block deletes.
						                hasWritten = true;

						                var rec = outputWriter as ConfigurableColumnsTextWriter;
						                if (rec != null)
						                {
							                rec.Columns = columns;
							                rec.Separator = separator;
						                }

						                outputWriter.OnOpen();

						                long totalLength = 0;
						                if (progress != null)
						                {
							                totalLength = inputFiles.Sum(f => new FileInfo(f).Length);
						                }

						                var readers = new List<IRecorderReader>();
						                try
						                {
							                foreach (string f in inputFiles)
							                {
								                readers.Add(RecorderStreamReader.Create(f, serviceProvider));
							                }
						                }
						                catch (Exception)
						                {
							                foreach (var r in readers)
							                {
								                r.Dispose();
							                }
							                throw;
						                }

						                if (additionalData != null)
						                {
							                readers.Add(new RecorderObjectReader(additionalData, false));
						                }

						                using (var reader = new MergeReader(readers, null, removeDuplicates ? 1000 : 0))
						                {
							                long c = 0, l = 0;
							                double nextProgress = -1;
							                if (progress != null)
							                {
								                string message = string.Format(Resources.ConvertPanel_ProcessingProgress, 0);
								                nextProgress = 0;
								                progress.Report(new AsyncProgressInfo(message, nextProgress));
							                }

							                foreach (LoggerEvent ev in reader.Read())
							                {
								                // Attaches this run's provider, which holds the
								                // registered project information, to each event
								                // before the filter and writer see it.
								                ev.ServiceProvider = serviceProvider;
								                // Here l counts every event read and c only those
								                // that pass the filter, so progress follows reading
								                // even when most events are filtered out.
								                if (progress != null && (l % 1000) == 0)
								                {
									                string message = string.Format(Resources.ConvertPanel_ProcessingProgress, l);
									                long p = readers.OfType<RecorderStreamReader>().Sum(r => r.Position);
									                if (p >= 0)
									                {
										                nextProgress = 100.0 * p / totalLength;
									                }
									                progress.Report(new AsyncProgressInfo(message, nextProgress));
								                }
								                cancel.ThrowIfCancellationRequested();

								                if (filter == null || filter(ev))
								                {
									                if (!isLicensed)
									                {
										                // The cap is checked before writing, so c runs from
										                // 0 to 10000 and at most 10001 events are written;
										                // the next matching event breaks the loop.
										                if (c > 10000)
										                {
											                testVersion = true;
											                break;
										                }
									                }

									                outputWriter.Write(ev);
									                c++;
								                }
								                l++;
							                }

							                if (progress != null)
							                {
								                string message = string.Format(Resources.ConvertPanel_ProcessingProgress, l);
								                nextProgress = 100.0;
								                progress.Report(new AsyncProgressInfo(message, nextProgress));
							                }
						                }

						                outputWriter.OnClose();
					                }

					                // Finish writing without locks
					                if (tempFile != null)
					                {
						                // The original output is removed only after the temp copy
						                // has been fully written and closed.
						                File.Delete(outputFile);
						                File.Move(tempFile, outputFile);
					                }
					                return !testVersion;
				                }
				                catch (Exception)
				                {
					                // A partial direct output is deleted; with a temp file the
					                // original output is left untouched and finally removes the
					                // temp file.
					                if (hasWritten && tempFile == null)
					                {
						                if (File.Exists(outputFile))
						                {
							                File.Delete(outputFile);
						                }
					                }
					                throw;
				                }
				                finally
				                {
					                if (tempFile != null && File.Exists(tempFile))
					                {
						                File.Delete(tempFile);
					                }
				                }
			                }, cancel);
		}

		/// <summary>
		/// Maps an input under baseInputDir to the same relative path under targetDir; for example
		/// C:\logs\2\a.bin, base C:\logs, target D:\out and .txt give D:\out\2\a.txt.
		/// </summary>
		private static string ConstructOutputFile(string inputFile, string baseInputDir, string targetDir, string ext)
		{
			string targetFile = inputFile;
			if (inputFile.StartsWith(baseInputDir + Path.DirectorySeparatorChar))
			{
				targetFile = Path.Combine(targetDir, inputFile.Substring((baseInputDir + Path.DirectorySeparatorChar).Length));
			}
			// An input outside baseInputDir keeps its own folder and only its extension changes.
			targetFile = Path.ChangeExtension(targetFile, ext);
			return targetFile;
		}

		/// <summary>
		/// Requires some input, either files or analysis-panel data, plus the target each operation
		/// needs; DisplayInAnalysisPanel needs no target.
		/// </summary>
		private bool CanConvert()
		{
			if (!InputFiles.Any() && !InputDataFromAnalysisPanel)
				return false;

			switch (Operation)
			{
				case ConvertOperation.ConvertIndividual:
					if (string.IsNullOrEmpty(TargetDir))
						return false;
					break;
				case ConvertOperation.Combine:
					if (string.IsNullOrEmpty(TargetFile))
						return false;
					break;
				case ConvertOperation.ExportToDatabase:
					if (string.IsNullOrEmpty(ConnectionString) || string.IsNullOrEmpty(DatabaseTable))
						return false;
					break;
				case ConvertOperation.DisplayInAnalysisPanel:
					return true;
			}

			return true;
		}
	}
}
