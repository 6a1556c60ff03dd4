using System.ComponentModel;
using System.Text.RegularExpressions;
using Lorvinor.Recorder.Core.Dissector;

namespace Lorvinor.Recorder.Core.Events;

/// <summary>
/// A basic LoggerEvent
/// </summary>
public abstract class LoggerEvent(DateTime timestamp, string interfaceId, List<string>? tags = null)
{
    private static readonly Regex FmtRegex = new(@"\{(?<i>\w+)(:(?<f>[^\}]+))?\}",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled);

    private readonly DateTime _timestamp = timestamp;
    private List<string>? _tags = tags;

    /// <summary>
    /// specifies what kind of Event
    /// </summary>
    [AdditionalTypeInfo(10)]
    public abstract EventType EventType { get; }

    /// <summary>
    /// short name of <see cref="EventType"/>
    /// </summary>

    [AdditionalTypeInfo(1)]
    public abstract string ShortEventTypeName { get; }

    /// <summary>
    /// ServiceProvider for advanced formatting
    /// </summary>
    [Browsable(false)]
    public IServiceProvider? ServiceProvider { get; set; }

    /// <summary>
    /// Timestamp of the Event in UTC
    /// </summary>
    public DateTime Timestamp => _timestamp;

    /// <summary>
    /// Timestamp of the Event in the machines timezone
    /// </summary>
    public DateTime LocalTimestamp => _timestamp.ToLocalTime();

    /// <summary>
    /// Interface of the Event
    /// </summary>
    public string Interface { get; } = interfaceId;

    /// <summary>
    /// A list of tags that are associated with the Event
    /// </summary>
    [Browsable(false)]
    public IReadOnlyList<string>? TagList => _tags;

    /// <summary>
    /// A string of tags that are associated with the Event
    /// </summary>
    public string Tags => _tags == null ? "" : string.Join(" ", _tags);

    /// <summary>
    /// Add a Tag to the LoggerEvent
    /// </summary>
    /// <param name="tag">tag to add</param>
    public bool AddTag(string tag)
    {
        if (string.IsNullOrEmpty(tag) || tag.Contains(' '))
        {
            throw new ArgumentException();
        }

        _tags ??= [];
        if (!_tags.Contains(tag))
        {
            _tags.Add(tag);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Remove a Tag to the LoggerEvent
    /// </summary>
    /// <param name="tag">tag to remove</param>
    public bool RemoveTag(string tag) => _tags != null && _tags.Remove(tag);

    /// <summary>
    /// looks if a specific tag is there
    /// </summary>
    /// <param name="tag">looking for this tag specifivally</param>
    public bool HasTag(string tag) => _tags != null && _tags.Contains(tag);

    /// <summary>
    /// str of <see cref="FormatPart"/>. Getting the data of the LoggerEvent in a formatted string
    /// </summary>
    public string FormattedData => FormatPart("D", null, null)!;

    /// <inheritdoc />
    public override string ToString() => Format("{L:HH\\:mm\\:ss\\.fff} {D} {I}", null, null);

    /// <summary>
    /// Formatting the Event log
    /// </summary>
    /// <param name="fmt">a formatting string containing all Information to format as strings</param>
    /// <param name="cellFormatter">method to format a cell that is not string</param>
    /// <param name="serviceProvider">application specific service provider to format particular data as string</param>
    /// <returns>formatted output string</returns>
    public string Format(string fmt, Func<string, string>? cellFormatter,
        IServiceProvider? serviceProvider) =>
        FmtRegex.Replace(fmt, match =>
        {
            var infoGroup = match.Groups["i"];
            var formatGroup = match.Groups["f"];
            var info = FormatPart(infoGroup.Value,
                formatGroup.Success ? formatGroup.Value : null,
                serviceProvider);
            if (info != null && cellFormatter != null)
            {
                info = cellFormatter(info);
            }

            return info ?? "";
        });

    /// <summary>
    /// formatting the Eventlog in an advanced way, using strings
    /// </summary>
    /// <param name="info">indicating what to formatted</param>
    /// <param name="serviceProvider">application specific service provider to format particular data as string</param>
    /// <returns>formatted output string</returns>
#pragma warning disable MA0051
    protected virtual string? FormatPart(string info, string? infoFmt, IServiceProvider? serviceProvider) =>
        info switch
        {
            "Timestamp" or "T" => Timestamp.ToString(infoFmt ?? "O"),
            "LocalTimestamp" or "L" => LocalTimestamp.ToString(infoFmt ?? "O"),
            "Interface" or "I" or "S" => Interface,
            "Tags" or "G" => _tags == null ? "" : string.Join(" ", _tags),
            _ => null,
        };
#pragma warning restore MA0051
}
