// Stand-in for the SyslogNet.Client library (served by no registry): the syslog message, its structured data and facility.
namespace SyslogNet.Client;

/// <summary>
/// This stub defines only the user-level facility, value 1; the SyslogNet.Client enum also lists
/// the other syslog facilities.
/// </summary>
public enum Facility
{
    UserLevelMessages = 1
}

public class StructuredDataElement(string sdId, IDictionary<string, string> parameters)
{
    public string SdId { get; } = sdId;

    public IDictionary<string, string> Parameters { get; } = parameters;
}

public class SyslogMessage
{
    public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, Severity severity, string? hostName,
        string? appName, string? message)
        : this(dateTimeOffset, facility, severity, hostName, appName, null, null, message)
    {
    }

    public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, Severity severity, string? hostName,
        string? appName, string? procId, string? msgId, string? message, params StructuredDataElement[] structuredDataElements)
    {
        DateTimeOffset = dateTimeOffset;
        Facility = facility;
        Severity = severity;
        HostName = hostName;
        AppName = appName;
        ProcId = procId;
        MsgId = msgId;
        Message = message;
        StructuredDataElements = structuredDataElements;
    }

    public DateTimeOffset? DateTimeOffset { get; }
    public Facility Facility { get; }
    public Severity Severity { get; }
    public string? HostName { get; }
    public string? AppName { get; }
    public string? ProcId { get; }
    public string? MsgId { get; }
    public string? Message { get; }
    public IReadOnlyList<StructuredDataElement> StructuredDataElements { get; }

    // PRI as RFC 5424 section 6.2.1 and RFC 3164 section 4.1.1 define it.
    public int Priority => (int)Facility * 8 + (int)Severity;
}
