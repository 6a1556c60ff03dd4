/*
 * Reads recorder files named by wildcard or literal paths and emits their events as LoggerEvent
 * objects, optionally filtered by an expression. BeginProcessing builds one service provider used
 * by every ProcessRecord call. Each ProcessRecord expands its paths to files, with directories
 * contributing their .txt, .csv and .xml files, and opens one reader per file. It then either
 * streams a single file directly or merges all of them, optionally dropping duplicates. Each
 * emitted event gets the service provider attached and, when requested, a frame format.
 */
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine.MetaData;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Lorvinor.Recorder.Powershell
{
    /// <summary>
    /// Two parameter sets: Path accepts wildcards and piped strings, while LiteralPath takes paths
    /// exactly as written and also binds to the PSPath property of piped objects.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "RecorderFrame", DefaultParameterSetName = ParamSetPath)]
    [OutputType(typeof(LoggerEvent))]
    public sealed class GetRecorderFrameCmdlet : PSCmdlet
    {
        private System.IServiceProvider? _serviceProvider;
        private const string ParamSetLiteralPath = "LiteralPath";
        private const string ParamSetPath = "Path";
        /// <summary>
        /// Static, so one successful licensing check is shared by all instances in the process; a
        /// failed check is retried at the next BeginProcessing.
        /// </summary>
        private static bool _licensed;

        [Parameter(Position = 0, Mandatory = true, ParameterSetName = ParamSetLiteralPath, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        [Alias("PSPath")]
        public string[]? LiteralPath { get; set; }

        [Parameter(Position = 0, Mandatory = true, ParameterSetName = ParamSetPath, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [SupportsWildcards()]
        [ValidateNotNullOrEmpty()]
        public string[]? Path { get; set; }


        /// <summary>
        /// Parsed with FilterExpression.Parse on every ProcessRecord call; null, empty or
        /// whitespace-only text means no filtering.
        /// </summary>
        [Parameter()]
        public string? Filter { get; set; }

        [Parameter]
        public RecorderProjectInfo? ProjectInformation { get; set; }

        /// <summary>
        /// Applied only to readers that turn out to be RecorderTextReader; other readers never see
        /// it.
        /// </summary>
        [Parameter]
        public string? TimeFormat { get; set; }

        /// <summary>
        /// Unknown, the default value, leaves each frame's own format untouched.
        /// </summary>
        [Parameter]
        public BusmonFrameFormat BusmonFrameFormat { get; set; }

        [Parameter]
        public CultureInfo? Culture { get; set; }

        /// <summary>
        /// When true, even a single file goes through the merge reader, with a maximum duplicate
        /// distance of 1000 instead of 0.
        /// </summary>
        [Parameter]
        public bool RemoveDuplicates { get; set; }

        ///<inheritdoc/>
        [MemberNotNull(nameof(_serviceProvider))]
        protected override void BeginProcessing()
        {
            if (!_licensed)
            {
                if (Licensing.InitFromWibuKey() || Licensing.InitFromDirectory(AppContext.BaseDirectory))
                {
                    _licensed = Licensing.IsComponentLicenced("RECORDER");
                }
            }

            var services = new ServiceCollection();
            var groupValueFormatter = GroupValueFormatter.GetAsync(Culture ?? CultureInfo.CurrentCulture).GetAwaiter().GetResult();
            _ = services.AddSingleton<IGroupValueFormatter>(groupValueFormatter);
            var propertyInformation = PropertyInformation.GetAsync().GetAwaiter().GetResult();
            _ = services.AddSingleton<IPropertyInformation>(propertyInformation);
            if (ProjectInformation != null)
            {
                _ = services.AddSingleton<IProjectInformation>(ProjectInformation.ProjectInformation);
            }

            _serviceProvider = services.BuildServiceProvider();
        }

        ///<inheritdoc/>
        protected override void EndProcessing()
        {
            _serviceProvider = null;
        }

        ///<inheritdoc/>
        protected override void ProcessRecord()
        {
            // Null when BeginProcessing did not complete or after EndProcessing; nothing is read
            // then.
            if (_serviceProvider == null)
            {
                return;
            }

            var paths = new List<string>();
            if (LiteralPath != null)
            {
                paths.AddRange(LiteralPath.SelectMany(p =>
                {
                    // Unresolved conversion keeps the text literal, so wildcard characters are not
                    // expanded and a nonexistent file still reaches GetFiles, which reports it.
                    var providerPath = SessionState.Path.GetUnresolvedProviderPathFromPSPath(p, out var provider, out _);
                    if (VerifyFileSystem(provider, p))
                    {
                        return GetFiles(providerPath);
                    }
                    return Enumerable.Empty<string>();
                }));
            }

            if (Path != null)
            {
                paths.AddRange(Path.SelectMany(p =>
                {
                    // Resolution expands wildcards into every matching provider path, and each
                    // match is then passed to GetFiles.
                    var providerPaths = SessionState.Path.GetResolvedProviderPathFromPSPath(p, out var provider);
                    if (VerifyFileSystem(provider, p))
                    {
                        return providerPaths.SelectMany(GetFiles);
                    }
                    return Enumerable.Empty<string>();
                }));
            }
            
            // Reached when every path failed the provider check or pointed at nothing readable.
            if(paths.Count == 0)
            {
                return;
            }

            Func<LoggerEvent, bool>? filterFunc = null;
            if (!string.IsNullOrWhiteSpace(Filter))
            {
                filterFunc = Evaluation.Expressions.FilterExpression.Parse(Filter);
            }
            var readers = new List<RecorderStreamReader>();
            try
            {
                foreach (var path in paths)
                {
                    // All readers are created before any reading starts, and each is added to the
                    // list at once so the finally block can dispose those already opened if a
                    // later Create throws.
                    var reader = RecorderStreamReader.Create(path, _serviceProvider);
                    if (reader is RecorderTextReader textReader)
                    {
                        textReader.TimeFormat = TimeFormat;
                    }
                    readers.Add(reader);
                }

                if (readers.Count == 0)
                {
                    return;
                }

                // Direct path: exactly one file, no duplicate removal and a licensed run. Any
                // other case, including every unlicensed run, goes through MergeReader, where the
                // event cap applies.
                if (readers.Count == 1 && !RemoveDuplicates && _licensed)
                {
                    var query = readers[0].Read().Select(e =>
                    {
                        e.ServiceProvider = _serviceProvider;
                        return e;
                    });

                    if (filterFunc != null)
                    {
                        // With a filter, evaluation runs in parallel, and AsOrdered keeps the
                        // events in their file order; here the filter sees events before the frame
                        // format is applied.
                        query = query.AsParallel().AsOrdered().Where(filterFunc);
                    }
                    foreach (var item in query)
                    {
                        item.ServiceProvider = _serviceProvider;
                        if (BusmonFrameFormat != BusmonFrameFormat.Unknown)
                        {
                            if (item is FrameEvent frame)
                            {
                                frame.BusmonFrameFormat = BusmonFrameFormat;
                            }
                        }
                        this.WriteObject(item);
                    }
                }
                else
                {
                    // The readers go to MergeReader and the list is cleared right after, so the
                    // finally block no longer disposes them; only the merge reader is disposed
                    // here, by the using.
                    using var reader = new Evaluation.Serialization.MergeReader(readers, maxDuplicateDistance: RemoveDuplicates ? 1000 : 0);
                    readers.Clear();
                    var cnt = 0;
                    foreach (var item in reader.Read())
                    {
                        // Unlicensed runs stop after 10,000 events. cnt counts events read before
                        // filtering: the first 10,000 pass the check, and the 10,001st sees cnt
                        // equal to 10000, so it writes the warning and ends output. Fewer than
                        // 10,000 may therefore be emitted when a filter is set.
                        if (!_licensed)
                        {
                            if (cnt++ >= 10000)
                            {
                                WriteWarning("In Demo mode, a maximum of 10.000 events can be processed");
                                return;
                            }
                        }
                        item.ServiceProvider = _serviceProvider;
                        if (BusmonFrameFormat != BusmonFrameFormat.Unknown)
                        {
                            if (item is FrameEvent frame)
                            {
                                frame.BusmonFrameFormat = BusmonFrameFormat;
                            }
                        }
                        // In this branch the filter runs sequentially, after the service provider
                        // and frame format have been set on the event.
                        if (filterFunc == null || filterFunc(item))
                        {
                            this.WriteObject(item);
                        }
                    }
                }
            }
            finally
            {
                // Disposes whatever is still listed: the one reader on the direct path, or the
                // readers opened before a failure; after the merge handoff the list is empty.
                foreach(var reader in readers)
                {
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// Lazy iterator, so a path is checked, and a missing one reported, only when AddRange
        /// enumerates it. A file path yields itself, and a directory yields its top-level .txt
        /// files, then .csv, then .xml. A null path yields nothing.
        /// </summary>
        private IEnumerable<string> GetFiles(string? path)
        {
            if (path != null)
            {
                if (File.Exists(path))
                {
                    yield return path;
                }
                else if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path, "*.txt"))
                    {
                        yield return file;
                    }
                    foreach (var file in Directory.EnumerateFiles(path, "*.csv"))
                    {
                        yield return file;
                    }
                    foreach (var file in Directory.EnumerateFiles(path, "*.xml"))
                    {
                        yield return file;
                    }
                }
                else
                {
                    // Non-terminating error: the missing path is skipped and the remaining paths
                    // are still read.
                    WriteError(new ErrorRecord(new FileNotFoundException($"{path} not found.", path), "FileNotFound", ErrorCategory.ObjectNotFound, path));
                }
            }
        }

        /// <summary>
        /// Paths from providers other than FileSystem get a non-terminating error and are skipped,
        /// while the other paths are still processed.
        /// </summary>
        private bool VerifyFileSystem(ProviderInfo provider, string path)
        {
            if (provider.ImplementingType != typeof(Microsoft.PowerShell.Commands.FileSystemProvider))
            {
                WriteError(new ErrorRecord(new ArgumentException($"{path} does not resolve to a path on the FileSystem provider."), "InvalidProvider", ErrorCategory.InvalidArgument, path));
                return false;
            }
            return true;
        }
    }
}
