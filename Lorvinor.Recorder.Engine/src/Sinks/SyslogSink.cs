/*
 * Forwards recorder events to a syslog receiver. Open must run first: it creates the sender for
 * the configured transport and the serializer for the configured format, and it builds a cached
 * "origin" element. Each public WriteEvent overload formats its event with the configured format
 * string, skips it when that string is empty, and passes it to the private WriteEvent, which
 * builds the syslog message and sends it. OnCompleted disposes the sender, after which writes are
 * silently ignored until Open runs again.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine.Sinks;
using SyslogNet.Client;
using SyslogNet.Client.Serialization;
using SyslogNet.Client.Transport;
using ISyslogMessageSender = SyslogNet.Client.Transport.ISyslogMessageSender;

namespace Lorvinor.Recorder.Engine.Sinks;

public class SyslogSink : Sink<SyslogSinkConfiguration>
{
    public SyslogSink(SyslogSinkConfiguration configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider) {}

    /// <summary>
    /// Replaces the sender and serializer that Open would create.
    /// </summary>
    public void SetSenderForUnitTest(ISyslogMessageSender? sender, ISyslogMessageSerializer serializer)
    {
        _sender = sender;
        _serializer = serializer;
    }

    public override void Open()
    {
        // Stays null for the Local transport, so the address is then looked up from the host's
        // interfaces below.
        IPAddress? localIpAddress = null;

        switch (Configuration.Transport)
        {
            case SyslogTransport.Local:
                _sender = new SyslogLocalSender();
                break;
            case SyslogTransport.Udp:
                {
                    SyslogUdpSender syslogUdpSender = new(Configuration.SyslogServer, Configuration.SyslogPort);
                    _sender = syslogUdpSender;
                    localIpAddress = syslogUdpSender.LocalIpAddress;
                }
                break;
            case SyslogTransport.Tcp:
                {
                    SyslogTcpSender syslogTcpSender = new(Configuration.SyslogServer, Configuration.SyslogPort);
                    _sender = syslogTcpSender;
                    localIpAddress = syslogTcpSender.LocalIpAddress;
                }
                break;
            case SyslogTransport.EncryptedTcp:
            {
                SyslogEncryptedTcpSender syslogTcpSender = new(Configuration.SyslogServer, Configuration.SyslogPort);
                _sender = syslogTcpSender;
                localIpAddress = syslogTcpSender.LocalIpAddress;
                break;
            }
            default:
                // Unknown enum values fail Open rather than leaving the sink without a sender.
                throw new ArgumentOutOfRangeException();
        }

        switch (Configuration.Serializer)
        {
            case SyslogSerializer.Local:
                _serializer = new SyslogLocalMessageSerializer();
                break;
            case SyslogSerializer.Rfc3164:
                _serializer = new SyslogRfc3164MessageSerializer();
                break;
            case SyslogSerializer.Rfc5424:
                _serializer = new SyslogRfc5424MessageSerializer();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The origin element is built once per Open and reused for every RFC 5424 message. It
        // records the sending IP when one is found, the enterprise number, the software name and
        // the assembly version.
        Dictionary<string, string> originValues = new();
        if (localIpAddress == null)
            localIpAddress = GetLocalIpAddress();
        if (localIpAddress != null)
            originValues.Add("ip", localIpAddress.ToString());
        originValues.Add("enterpriseId", IanaEnterpriseNumber.ToString());
        originValues.Add("software", "Recorder");
        originValues.Add("swVersion", typeof (SyslogSink).Assembly.GetName().Version!.ToString());
        _originElement = new StructuredDataElement("origin", originValues);
    }

    public override void OnCompleted()
    {
        if (_sender != null)
        {
            // Clearing the sender makes the null check in the private WriteEvent skip later
            // events.
            _sender.Dispose();
            _sender = null;
        }

        _originElement = null;
    }

    protected override void WriteEvent(FrameEvent frameReceivedEvent)
    {
        // An empty format turns off this event type for the sink.
        var format = Configuration.EvaluatedConfig.FrameEventFormat;
        if (!string.IsNullOrEmpty(format))
        {
            WriteEvent(frameReceivedEvent, "frame", frameReceivedEvent.Format(format, null, ServiceProvider), () =>
            {
                Dictionary<string, string> values = new();

                // Address and protocol fields are added only for valid frames that are not
                // link-layer acks. Application-layer fields are added only when the TPDU carries
                // data.
                if (frameReceivedEvent.IsValidMessage && !frameReceivedEvent.IsTpLinkLayerAck)
                {
                    values.Add("source-address", frameReceivedEvent.SourceAddress.ToString());
                    values.Add("destination-address", frameReceivedEvent.DestinationAddress.ToString());
                    values.Add("tpci", frameReceivedEvent.Tpci.ToString());
                    if (frameReceivedEvent.TpduLength > 0)
                    {
                        values.Add("apci", frameReceivedEvent.Apci.ToString());
                        if (frameReceivedEvent.DatapointType != null)
                            values.Add("dpt", frameReceivedEvent.DatapointType.ToString()!);
                        var formattedValue = frameReceivedEvent.FormattedValue;
                        if (formattedValue != null)
                            values.Add("value", formattedValue);
                    }
                }

                return values;
            });
        }
    }

    protected override void WriteEvent(MetaEvent metaEvent)
    {
        var format = Configuration.EvaluatedConfig.MetaEventFormat;
        if (!string.IsNullOrEmpty(format))
        {
            WriteEvent(metaEvent, "meta", metaEvent.Format(format, null, ServiceProvider));
        }
    }

    protected override void WriteEvent(BusloadEvent busloadEvent)
    {
        var format = Configuration.EvaluatedConfig.BusloadEventFormat;
        if (!string.IsNullOrEmpty(format))
        {
            WriteEvent(busloadEvent, "busload", busloadEvent.Format(format, null, ServiceProvider), () => new Dictionary<string, string>
            {
                {"mean", busloadEvent.Mean.ToString()},
                {"maximum", busloadEvent.Maximum.ToString()}
            });
        }
    }

    /// <summary>
    /// Only the RFC 5424 path carries structured data, the interface id and the message id. The
    /// other serializers receive just the timestamp, facility, severity, host, app name and text.
    /// The additional-data callback is not invoked on that path.
    /// </summary>
    private void WriteEvent(LoggerEvent loggerEvent, string messageId, string message, Func<Dictionary<string, string>?>? getAdditionalData = null)
    {
        if (_sender != null && _serializer != null)
        {
            SyslogMessage syslogMessage;
            if (Configuration.Serializer == SyslogSerializer.Rfc5424)
            {
                List<StructuredDataElement> structuredData = new();
                if (_originElement != null)
                    structuredData.Add(_originElement);

                // The counter is a uint but stays within int range: after int.MaxValue it goes
                // back to 1, so the sequence runs 1 to 2147483647 and never reaches 0.
                _sequenceId++;
                if (_sequenceId > int.MaxValue)
                    _sequenceId = 1;
                StructuredDataElement metaElement = new("meta", new Dictionary<string, string> { { "sequenceId", _sequenceId.ToString() } });
                structuredData.Add(metaElement);
                var additionalData = getAdditionalData?.Invoke();
                if (additionalData != null)
                    structuredData.Add(new StructuredDataElement(messageId.ToLowerInvariant() + SdIdSuffix, additionalData));

                if (structuredData.Any())
                    syslogMessage = new SyslogMessage(new DateTimeOffset(loggerEvent.Timestamp, TimeSpan.Zero),
                        _facility,
                        _severity,
                        _hostName.Value,
                        Configuration.EvaluatedAppName,
                        loggerEvent.Interface,
                        messageId,
                        message,
                        structuredData.ToArray());
                else
                    syslogMessage = new SyslogMessage(new DateTimeOffset(loggerEvent.Timestamp, TimeSpan.Zero),
                        _facility,
                        _severity,
                        _hostName.Value,
                        Configuration.EvaluatedAppName,
                        loggerEvent.Interface,
                        messageId,
                        message,
                        Array.Empty<StructuredDataElement>());
            }
            else
            {
                syslogMessage = new SyslogMessage(new DateTimeOffset(loggerEvent.Timestamp, TimeSpan.Zero),
                    _facility,
                    _severity,
                    _hostName.Value,
                    Configuration.EvaluatedAppName,
                    message);
            }

            // A transport failure triggers one Reconnect and one resend. A second failure
            // propagates to the caller.
            try
            {
                _sender.Send(syslogMessage, _serializer);
            }
            catch (IOException)
            {
                _sender.Reconnect();
                _sender.Send(syslogMessage, _serializer);
            }
            catch (SocketException)
            {
                _sender.Reconnect();
                _sender.Send(syslogMessage, _serializer);
            }
        }
    }

    /// <summary>
    /// Every message uses the same facility and severity, whatever kind of event it carries.
    /// </summary>
    private readonly Facility _facility = Facility.UserLevelMessages;

    private readonly Severity _severity = Severity.Informational;

    /// <summary>
    /// The host name is resolved once, on first send. A machine with a domain name uses the DNS
    /// name of localhost. Otherwise the order is: the first suitable unicast address, then the host
    /// name, then any address, and finally "-", the syslog nil value.
    /// </summary>
    private readonly Lazy<string> _hostName = new(() =>
    {
        IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        if (!string.IsNullOrEmpty(ipGlobalProperties.DomainName))
            return Dns.GetHostEntry("localhost").HostName;

        // On Windows only DNS-eligible addresses count. The sort by address family puts IPv4
        // (InterNetwork) before IPv6.
        List<UnicastIPAddressInformation> addresses = ipGlobalProperties.GetUnicastAddresses()
            .Where(a => !OperatingSystem.IsWindows() || a.IsDnsEligible)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork ||
                        a.Address.AddressFamily == AddressFamily.InterNetworkV6)
            .OrderBy(a => a.Address.AddressFamily)
            .ToList();

        var address =
            addresses.FirstOrDefault(a => !OperatingSystem.IsWindows() || a.PrefixOrigin == PrefixOrigin.Other);
        if (address != null)
            return address.Address.ToString();

        if (!string.IsNullOrEmpty(ipGlobalProperties.HostName))
            return ipGlobalProperties.HostName;

        address = addresses.FirstOrDefault();
        if (address != null)
            return address.Address.ToString();

        return "-";
    });

    private ISyslogMessageSender? _sender;

    private ISyslogMessageSerializer? _serializer;

    /// <summary>
    /// Starts at 0, so the first message sent carries sequence id 1.
    /// </summary>
    private uint _sequenceId;

    private StructuredDataElement? _originElement;

    public static readonly string SdIdSuffix = "@" + IanaEnterpriseNumber + ".1";

    public const int IanaEnterpriseNumber = 55212;

    /// <summary>
    /// Uses the same filters as the host name lookup. MinBy on the address family prefers IPv4, and
    /// the result is null when no address qualifies.
    /// </summary>
    private static IPAddress? GetLocalIpAddress()
    {
        return IPGlobalProperties.GetIPGlobalProperties().GetUnicastAddresses()
            .Where(a => !OperatingSystem.IsWindows() || a.IsDnsEligible)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
            .Select(a => a.Address)
            .MinBy(a => a.AddressFamily);
    }

    public override string ToString()
    {
        return "SyslogSink " + Configuration.SyslogServer;
    }
}
