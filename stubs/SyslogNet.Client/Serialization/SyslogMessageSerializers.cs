// Stand-in for the SyslogNet.Client library (served by no registry): RFC 5424, RFC 3164 and local (syslog(3) style) serializers.
using System.Globalization;
using System.Text;

namespace SyslogNet.Client.Serialization;

/// <summary>
/// <c>&lt;PRI&gt;1 TIMESTAMP HOSTNAME APP-NAME PROCID MSGID SD [SP MSG]</c> (RFC 5424). MSG is UTF-8 and gets a BOM
/// when it holds non-ASCII characters.
/// </summary>
public class SyslogRfc5424MessageSerializer : ISyslogMessageSerializer
{
    public void Serialize(SyslogMessage message, Stream stream)
    {
        StringBuilder text = new();
        text.Append('<').Append(message.Priority).Append(">1 ")
            .Append(message.DateTimeOffset?.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzz", CultureInfo.InvariantCulture) ?? "-")
            .Append(' ').Append(Header.Field(message.HostName, 255))
            .Append(' ').Append(Header.Field(message.AppName, 48))
            .Append(' ').Append(Header.Field(message.ProcId, 128))
            .Append(' ').Append(Header.Field(message.MsgId, 32))
            .Append(' ');
        if (message.StructuredDataElements.Count == 0)
            text.Append('-');
        foreach (var element in message.StructuredDataElements)
        {
            text.Append('[').Append(element.SdId);
            foreach (var (name, value) in element.Parameters)
                text.Append(' ').Append(name).Append("=\"")
                    .Append(value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]")).Append('"');
            text.Append(']');
        }

        if (!string.IsNullOrEmpty(message.Message))
        {
            text.Append(' ');
            if (message.Message.Any(c => c > 127))
                text.Append('\uFEFF');
            text.Append(message.Message);
        }

        stream.Write(Encoding.UTF8.GetBytes(text.ToString()));
    }
}

/// <summary>
/// <c>&lt;PRI&gt;Mmm dd hh:mm:ss HOSTNAME TAG: MSG</c> (RFC 3164), local time, UTF-8 without BOM.
/// </summary>
public class SyslogRfc3164MessageSerializer : ISyslogMessageSerializer
{
    public void Serialize(SyslogMessage message, Stream stream) => Header.WriteBsd(message, stream, true);
}

/// <summary>
/// <c>&lt;PRI&gt;Mmm dd hh:mm:ss TAG: MSG</c>: the RFC 3164 form without host name, as syslog(3) writes it to the
/// local syslog socket.
/// </summary>
public class SyslogLocalMessageSerializer : ISyslogMessageSerializer
{
    public void Serialize(SyslogMessage message, Stream stream) => Header.WriteBsd(message, stream, false);
}

internal static class Header
{
    /// <summary>
    /// A header field: "-" when empty, otherwise printable US-ASCII only (others become '_'), cut to its maximum length.
    /// </summary>
    public static string Field(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return "-";
        var chars = value.Select(c => c > ' ' && c < 127 ? c : '_').Take(maxLength).ToArray();
        return new string(chars);
    }

    public static void WriteBsd(SyslogMessage message, Stream stream, bool withHostName)
    {
        var time = (message.DateTimeOffset ?? DateTimeOffset.Now).ToLocalTime();
        StringBuilder text = new();
        text.Append('<').Append(message.Priority).Append('>')
            .Append(time.ToString("MMM", CultureInfo.InvariantCulture))
            .Append(time.Day < 10 ? "  " : " ").Append(time.Day)
            .Append(time.ToString(" HH:mm:ss ", CultureInfo.InvariantCulture));
        if (withHostName)
            text.Append(Field(message.HostName, 255)).Append(' ');
        text.Append(Field(message.AppName, 32));
        if (!string.IsNullOrEmpty(message.ProcId))
            text.Append('[').Append(Field(message.ProcId, 128)).Append(']');
        text.Append(": ").Append(message.Message);
        stream.Write(Encoding.UTF8.GetBytes(text.ToString()));
    }
}
