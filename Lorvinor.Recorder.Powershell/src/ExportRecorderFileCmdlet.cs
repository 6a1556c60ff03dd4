/*
 * Writes LoggerEvent objects arriving through the PowerShell pipeline to a single recorder file in
 * the chosen FileFormat. BeginProcessing builds a service provider holding a culture-specific
 * group value formatter, property information and, when supplied, project information. It then
 * creates the writer over that provider and opens it. ProcessRecord hands each piped event to the
 * writer, and EndProcessing closes it before disposing.
 */
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine.MetaData;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management.Automation;

namespace Lorvinor.Recorder.Powershell
{
    /// <summary>
    /// Streams piped LoggerEvent objects into one file, opened once in BeginProcessing and closed
    /// once in EndProcessing, or in Dispose when the pipeline is stopped or fails before it.
    /// </summary>
    [Cmdlet(VerbsData.Export, "RecorderFile")]
    public sealed class ExportRecorderFileCmdlet : PSCmdlet, IDisposable
    {
        /// <summary>
        /// Built in BeginProcessing and handed to the writer; EndProcessing only drops the
        /// reference.
        /// </summary>
        private System.IServiceProvider? _serviceProvider;
        /// <summary>
        /// Static, so shared by every instance in the process: once a licensing check succeeds the
        /// flag stays true, while a failed check is retried at the next BeginProcessing.
        /// </summary>
        private static bool _licensed;
        private RecorderStreamWriter? _writer;

        [Parameter(ValueFromPipeline = true)]
        public LoggerEvent? Input { get; set; }

        [Parameter(Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Path { get; set; } = "";

        [Parameter]
        public FileFormat FileFormat { get; set; }

        [Parameter]
        public RecorderProjectInfo? ProjectInformation { get; set; }

        [Parameter]
        public CultureInfo? Culture { get; set; }

        ///<inheritdoc/>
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
            // Culture falls back to the session's current culture; the async lookups are blocked
            // on because the cmdlet processing methods are synchronous.
            var groupValueFormatter = GroupValueFormatter.GetAsync(Culture ?? CultureInfo.CurrentCulture).GetAwaiter().GetResult();
            _ = services.AddSingleton<IGroupValueFormatter>(groupValueFormatter);
            var propertyInformation = PropertyInformation.GetAsync().GetAwaiter().GetResult();
            _ = services.AddSingleton<IPropertyInformation>(propertyInformation);
            // Project information is optional; without it no IProjectInformation is registered.
            if (ProjectInformation != null)
            {
                _ = services.AddSingleton<IProjectInformation>(ProjectInformation.ProjectInformation);
            }

            _serviceProvider = services.BuildServiceProvider();
            // The path is resolved against the current PowerShell location without requiring the
            // file to exist, and FileMode.Create replaces any existing file.
            _writer = RecorderStreamWriter.Create(SessionState.Path.GetUnresolvedProviderPathFromPSPath(Path), _serviceProvider, FileFormat, FileMode.Create);
            _writer.OnOpen();
        }

        ///<inheritdoc/>
        protected override void EndProcessing()
        {
            if (_writer != null)
            {
                // OnClose runs only here, on normal completion; when the pipeline stops early only
                // Dispose runs.
                _writer.OnClose();
                _writer.Dispose();
                _writer = null;
            }
            _serviceProvider = null;
        }

        ///<inheritdoc/>
        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }

        ///<inheritdoc/>
        protected override void ProcessRecord()
        {
            // Null inputs are skipped, and so is everything when _writer is null, which happens if
            // BeginProcessing did not finish.
            if (_writer != null && Input != null)
            {
                _writer.Write(Input);
            }
        }
    }
}
