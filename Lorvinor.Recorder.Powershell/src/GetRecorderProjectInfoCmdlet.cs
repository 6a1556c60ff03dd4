/*
 * Turns project, keyring, CSV and XML files into RecorderProjectInfo objects for the pipeline.
 * BeginProcessing builds a service provider from a group value formatter and property information.
 * ProcessRecord resolves literal and wildcard paths to existing files on the file system provider
 * and picks a loader by each file's extension. Each loader either replaces or extends a
 * ProjectInformation that persists across ProcessRecord calls, so files piped in over several
 * records build up one project until a .knxproj starts the next. EndProcessing emits whatever
 * project is still held.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine.MetaData;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management.Automation;
using System.Text;

namespace Lorvinor.Recorder.Powershell
{
    /// <summary>
    /// Builds project metadata from project, keyring, CSV and XML files and emits it as
    /// RecorderProjectInfo.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "RecorderProjectInfo", DefaultParameterSetName = ParamSetPath)]
    [OutputType(typeof(RecorderProjectInfo))]
    public sealed class GetRecorderProjectInfoCmdlet : PSCmdlet
    {
        private IServiceProvider? _serviceProvider;
        /// <summary>
        /// Null until the first supported file is read; it carries over between ProcessRecord calls
        /// and is read one last time by EndProcessing.
        /// </summary>
        private Engine.MetaData.ProjectInformation? _projectInformation;
        private const string ParamSetLiteralPath = "LiteralPath";
        private const string ParamSetPath = "Path";

        [Parameter(Position = 0, Mandatory = true, ParameterSetName = ParamSetLiteralPath, ValueFromPipeline = false, ValueFromPipelineByPropertyName = true)]
        [ValidateNotNullOrEmpty()]
        [Alias("PSPath")]
        public string[]? LiteralPath { get; set; }

        [Parameter(Position = 0, Mandatory = true, ParameterSetName = ParamSetPath, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        [SupportsWildcards()]
        [ValidateNotNullOrEmpty()]
        public string[]? Path { get; set; }

        /// <summary>
        /// Used only when loading .txt and .csv files.
        /// </summary>
        [Parameter]
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        /// <summary>
        /// Needed for .knxkeys files and offered to .knxproj loading through a callback.
        /// </summary>
        [Parameter]
        public System.Security.SecureString? Password { get; set; }

        /// <summary>
        /// Passed to both .knxproj and .xml loading, so the two can name groups the same way.
        /// </summary>
        [Parameter]
        public string? GroupNameFormat { get; set; }

        [Parameter]
        public string? DeviceNameFormat { get; set; }

        [Parameter]
        public CultureInfo? Culture { get; set; }

        ///<inheritdoc/>
        [MemberNotNull(nameof(_serviceProvider))]
        protected override void BeginProcessing()
        {
            var services = new ServiceCollection();
            // Culture is not passed here, so this formatter uses its default culture; Culture only
            // reaches .knxproj loading.
            var groupValueFormatter = GroupValueFormatter.GetAsync().GetAwaiter().GetResult();
            _ = services.AddSingleton<IGroupValueFormatter>(groupValueFormatter);
            var propertyInformation = PropertyInformation.GetAsync().GetAwaiter().GetResult();
            _ = services.AddSingleton<IPropertyInformation>(propertyInformation);
            _serviceProvider = services.BuildServiceProvider();
        }

        ///<inheritdoc/>
        protected override void EndProcessing()
        {
            // The last accumulated project is emitted here; earlier ones are emitted when a new
            // .knxproj replaces them.
            if (_projectInformation != null)
            {
                this.WriteObject(new RecorderProjectInfo(_projectInformation));
            }
            _serviceProvider = null;
        }

        ///<inheritdoc/>
        protected override void ProcessRecord()
        {
            // Files from LiteralPath come first, then files from Path; that order decides how they
            // merge below.
            var paths = new List<string>();
            if (LiteralPath != null)
            {
                paths.AddRange(LiteralPath.SelectMany(p =>
                {
                    // No wildcard expansion here; a path that does not exist is still returned and
                    // GetFiles reports it.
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
                    var providerPaths = SessionState.Path.GetResolvedProviderPathFromPSPath(p, out var provider);
                    if (VerifyFileSystem(provider, p))
                    {
                        return providerPaths.SelectMany(GetFiles);
                    }
                    return Enumerable.Empty<string>();
                }));
            }
            // Order matters: with a.knxproj then b.csv, b's names merge into a's project and one
            // object is emitted. With b.csv then a.knxproj, a project holding only b's names is
            // emitted first, then a's project replaces it.
            foreach (var path in paths)
            {
                // GetExtension includes the leading dot, and each comparison ignores case, so
                // ".KNXPROJ" is also treated as a project file.
                var extension = System.IO.Path.GetExtension(path);
                // Each .knxproj starts a new project, so the current one is emitted first rather
                // than lost.
                if (extension.Equals(".knxproj", StringComparison.OrdinalIgnoreCase))
                {
                    if (_projectInformation != null)
                    {
                        this.WriteObject(new RecorderProjectInfo(_projectInformation));
                    }
                    // The password is handed over as a callback so it is read only when the
                    // project file asks for it.
                    _projectInformation = Engine.MetaData.ProjectInformation.FromKnxproj(path,
                        Password != null ? () => { return Password; } :null,
                        GroupNameFormat,
                        DeviceNameFormat,
                        Culture);
                    // The new project is then extended by any later keyring, CSV or XML files.
                    continue;
                }
                if (extension.Equals(".knxkeys", StringComparison.OrdinalIgnoreCase))
                {
                    // Keyring files cannot be read without a password; the exception ends the
                    // whole command.
                    if (Password == null)
                    {
                        throw new ArgumentNullException(nameof(Password));
                    }
                    // Keyring, CSV and XML files merge into the current project, or into a new
                    // empty one when none exists.
                    _projectInformation ??= new Engine.MetaData.ProjectInformation();
                    _projectInformation.LoadFromKeyringFile(path, Password);
                    continue;
                }
                // Both .txt and .csv files go through the CSV loader with the chosen Encoding.
                if (extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) || extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    _projectInformation ??= new Engine.MetaData.ProjectInformation();
                    _projectInformation.LoadFromCsvFile(path, Encoding);
                    continue;
                }
                // Files with any other extension are skipped silently.
                if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    _projectInformation ??= new Engine.MetaData.ProjectInformation();
                    _projectInformation.LoadFromXmlFile(path, GroupNameFormat);
                    continue;
                }
            }
        }

        /// <summary>
        /// Unlike frame reading, a directory is not expanded here and gets a not-found error.
        /// </summary>
        private IEnumerable<string> GetFiles(string? path)
        {
            // A null path yields no files and no error.
            if (path != null)
            {
                if (File.Exists(path))
                {
                    yield return path;
                }
                else
                {
                    WriteError(new ErrorRecord(new FileNotFoundException($"{path} not found.", path), "FileNotFound", ErrorCategory.ObjectNotFound, path));
                }
            }
        }

        /// <summary>
        /// Returns false after writing a non-terminating error when the path is on any other
        /// provider, so the caller yields no files for it and the remaining paths are still
        /// processed.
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
