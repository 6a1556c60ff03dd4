/*
 * Holds the recorder's settings and reads and writes them as JSON. Sources and Sinks are
 * polymorphic lists, and the shared serializer options register each concrete configuration type
 * with a string discriminator so the matching subclass is rebuilt on load. GetMetaData turns the
 * semicolon-separated MetaData string into project information. It resolves relative paths against
 * a directory that LoadAsync(string) records from the configuration file's location.
 */
using System.Security;
using System.Text.Json.Serialization;
using Dahomey.Json;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Engine.MetaData;
using Lorvinor.Recorder.Engine.Sinks;
using Microsoft.Extensions.Logging;
using Lorvinor.Recorder.Engine.Sources;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace Lorvinor.Recorder.Engine;

public class RecorderConfiguration
{
    public IList<SourceConfiguration> Sources { get; set; } = new List<SourceConfiguration>();

    public IList<SinkConfiguration> Sinks { get; set; } = new List<SinkConfiguration>();
        
    public string? MetaData { get; set; }

    public string? GroupNameFormat { get; set; }

    public string? DeviceNameFormat  { get; set; }

    /// <summary>
    /// Not serialized; LoadAsync(string) sets it to the loaded file's folder so relative metadata
    /// paths resolve against it.
    /// </summary>
    [JsonIgnore]
    public string? DefaultDirectory { get; set; }

    /// <summary>
    /// Each ';'-separated entry is a project file path, optionally followed by ':' and a password.
    /// Entries whose Load returns null are dropped. One loaded project is returned as is and two or
    /// more are wrapped in a MultiProjectInformation. When none load, or MetaData is empty, the
    /// result is a NullProjectInformation.
    /// </summary>
    public IProjectInformation GetMetaData(string? defaultDirectory = null)
    {
        if (!string.IsNullOrEmpty(MetaData))
        {
            List<ProjectInformation> projects = new List<ProjectInformation>();
            var files = MetaData.Split(new char[] {';'});
            foreach (var file in files)
            {
                Func<SecureString?>? getPassword = null;
                string fileName;
                // The search starts at index 2 so a drive-letter colon is not taken as the
                // separator: in "C:\p\a.prj:pw" the colon at index 1 is skipped and the one at 10
                // is found, giving file "C:\p\a.prj" and password "pw". Everything after the
                // separator, further colons included, becomes the password.
                var pos = file.IndexOf(':', Math.Min(2, file.Length));
                if (pos >= 2)
                {
                    fileName = file.Substring(0, pos);
                    var password = new SecureString();
                    foreach (var c in file.Skip(pos + 1))
                    {
                        password.AppendChar(c);
                    }

                    getPassword = () => password;
                }
                else
                {
                    fileName = file;
                }

                if (!Path.IsPathRooted(fileName))
                {
                    // An explicit defaultDirectory argument wins over the DefaultDirectory
                    // property; with neither, the relative path is passed on unchanged.
                    defaultDirectory ??= DefaultDirectory;
                    if (defaultDirectory != null)
                    {
                        fileName = Path.Combine(defaultDirectory, fileName);
                    }
                }

                var project = ProjectInformation.Load(fileName, getPassword, GroupNameFormat, DeviceNameFormat);
                if (project != null)
                    projects.Add(project);
            }

            if (projects.Count == 1)
            {
                return projects[0];
            }
            else if (projects.Count >= 2)
            {
                return new MultiProjectInformation(projects);
            }
        }

        return new NullProjectInformation();
    }

    public static async Task<RecorderConfiguration> LoadAsync(string fileName)
    {
        using (var stream = new FileStream(fileName, FileMode.Open))
        {
            var result = await LoadAsync(stream);
            result.DefaultDirectory = Path.GetDirectoryName(fileName);
            return result;
        }
    }

    public static async Task<RecorderConfiguration> LoadAsync(Stream stream)
    {
        // A document that deserializes to null, such as the literal null, raises
        // FileFormatException instead of returning null.
        return await JsonSerializer.DeserializeAsync<RecorderConfiguration>(stream, _jsonSerializerOptions.Value)
                   ?? throw new FileFormatException();
    }

    public async Task SaveAsync(string fileName)
    {
        // FileMode.Create replaces the contents of any existing file.
        using (var stream = new FileStream(fileName, FileMode.Create))
        {
            await SaveAsync(stream);
        }
    }
    
    public async Task SaveAsync(Stream stream)
    {
        await JsonSerializer.SerializeAsync(stream, this, _jsonSerializerOptions.Value);
    }
    
    /// <summary>
    /// Built once on first use and shared by every load and save. Default values are left out when
    /// writing, while reading tolerates comments, trailing commas and any casing of property names.
    /// </summary>
    private static Lazy<JsonSerializerOptions> _jsonSerializerOptions = new(() =>
    {
        var jsonOptions = new JsonSerializerOptions()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };

        jsonOptions.SetupExtensions();
        var discriminatorConventionRegistry = jsonOptions.GetDiscriminatorConventionRegistry();
        // The default conventions are cleared and replaced by a single string-valued discriminator
        // convention.
        discriminatorConventionRegistry.ClearConventions();
        discriminatorConventionRegistry.RegisterConvention(
            new Dahomey.Json.Serialization.Conventions.DefaultDiscriminatorConvention<string>(jsonOptions));

        // Registering each concrete type lets its discriminator be written on save and matched on
        // load: source types here, sink types next, then the roll setting type.
        foreach (var type in new Type[]
                 {
                     typeof(KnxSourceConfiguration),
                     typeof(RandomSourceConfiguration)
                 })
        {
            discriminatorConventionRegistry.RegisterType(type);
        }

        foreach (var type in new Type[]
                 {
                     typeof(ConsoleSinkConfiguration),
                     typeof(DatabaseSinkConfiguration),
                     typeof(PipeSinkConfiguration),
                     typeof(RollingFileSinkConfiguration),
                     typeof(SyslogSinkConfiguration)
                 })
        {
            discriminatorConventionRegistry.RegisterType(type);
        }

        foreach (var type in new Type[]
                 {
                     typeof(RollByEventDataConfiguration),
                 })
        {
            discriminatorConventionRegistry.RegisterType(type);
        }

        return jsonOptions;
    });
}
