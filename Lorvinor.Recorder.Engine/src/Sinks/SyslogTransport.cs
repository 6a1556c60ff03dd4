/*
 * Defines where syslog messages are sent and which message format is used to write them.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Lorvinor.Recorder.Core.Events;
using Microsoft.Extensions.Logging;
using SyslogNet.Client;
using SyslogNet.Client.Serialization;
using SyslogNet.Client.Transport;

namespace Lorvinor.Recorder.Engine.Sinks;

public enum SyslogTransport
{
    Local,
    Udp,
    Tcp,
    EncryptedTcp
}

public enum SyslogSerializer
{
    Local,
    Rfc3164,
    Rfc5424
}
