// Stand-in for the SyslogNet.Client library (served by no registry): UDP, TCP, TLS and local syslog senders.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using SyslogNet.Client.Serialization;

namespace SyslogNet.Client.Transport;

/// <summary>
/// The datagram senders' shared part: one datagram per message on a socket connected on construction, connected
/// again on the next send after a Dispose.
/// </summary>
public abstract class SyslogDatagramSender : ISyslogMessageSender
{
    private readonly Func<Socket> _connect;

    private protected SyslogDatagramSender(Func<Socket> connect)
    {
        _connect = connect;
        Socket = connect();
    }

    private protected Socket? Socket { get; private set; }

    public void Reconnect()
    {
        Dispose();
        Socket = _connect();
    }

    public void Send(SyslogMessage message, ISyslogMessageSerializer serializer) =>
        (Socket ??= _connect()).Send(SocketHelper.Serialize(message, serializer));

    public void Send(IEnumerable<SyslogMessage> messages, ISyslogMessageSerializer serializer)
    {
        foreach (var message in messages)
            Send(message, serializer);
    }

    public void Dispose()
    {
        Socket?.Dispose();
        Socket = null;
    }
}

/// <summary>
/// One datagram per message (RFC 5426). The socket is connected on construction, so LocalIpAddress shows the
/// interface that reaches the server.
/// </summary>
public class SyslogUdpSender(string hostname, int port) : SyslogDatagramSender(
    () => SocketHelper.Connect(new Socket(SocketType.Dgram, ProtocolType.Udp), s => s.Connect(hostname, port)))
{
    public IPAddress? LocalIpAddress => SocketHelper.LocalAddress(Socket);
}

/// <summary>
/// TCP with octet-counting framing (RFC 6587 3.4.1, RFC 5425 4.3): every message goes out as
/// <c>MSG-LEN SP SYSLOG-MSG</c>, MSG-LEN being the decimal byte count of the serialized message.
/// </summary>
public class SyslogTcpSender : ISyslogMessageSender
{
    public SyslogTcpSender(string hostname, int port) : this(hostname, port, false, null)
    {
    }

    protected SyslogTcpSender(string hostname, int port, bool useTls, RemoteCertificateValidationCallback? certificateValidation)
    {
        _hostname = hostname;
        _port = port;
        _useTls = useTls;
        _certificateValidation = certificateValidation;
        Connect();
    }

    public IPAddress? LocalIpAddress => SocketHelper.LocalAddress(_socket);

    public void Reconnect()
    {
        Dispose();
        Connect();
    }

    public void Send(SyslogMessage message, ISyslogMessageSerializer serializer) => Send([message], serializer);

    public void Send(IEnumerable<SyslogMessage> messages, ISyslogMessageSerializer serializer)
    {
        var stream = _stream ?? Connect();
        foreach (var message in messages)
        {
            var bytes = SocketHelper.Serialize(message, serializer);
            stream.Write(Encoding.ASCII.GetBytes(bytes.Length + " "));
            stream.Write(bytes);
        }

        stream.Flush();
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _socket?.Dispose();
        _stream = null;
        _socket = null;
    }

    private Stream Connect()
    {
        var socket = SocketHelper.Connect(new Socket(SocketType.Stream, ProtocolType.Tcp), s => s.Connect(_hostname, _port));
        Stream stream = new NetworkStream(socket, true);
        if (_useTls)
        {
            SslStream sslStream = new(stream, false, _certificateValidation);
            try
            {
                sslStream.AuthenticateAsClient(_hostname);
            }
            catch
            {
                sslStream.Dispose();
                throw;
            }

            stream = sslStream;
        }

        _socket = socket;
        return _stream = stream;
    }

    private readonly string _hostname;
    private readonly int _port;
    private readonly bool _useTls;
    private readonly RemoteCertificateValidationCallback? _certificateValidation;
    private Socket? _socket;
    private Stream? _stream;
}

/// <summary>
/// TLS over TCP (RFC 5425) with the same octet-counting framing. Without a validation callback the server
/// certificate must pass the system's checks for the given host name.
/// </summary>
public class SyslogEncryptedTcpSender(string hostname, int port, RemoteCertificateValidationCallback? certificateValidation = null)
    : SyslogTcpSender(hostname, port, true, certificateValidation);

/// <summary>
/// The machine's own syslog daemon: one datagram per message to the Unix socket /dev/log, as syslog(3) does.
/// Where /dev/log does not exist (e.g. Windows), construction fails with a SocketException.
/// </summary>
public class SyslogLocalSender() : SyslogDatagramSender(
    () => SocketHelper.Connect(new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified),
        s => s.Connect(new UnixDomainSocketEndPoint("/dev/log"))));

internal static class SocketHelper
{
    public static Socket Connect(Socket socket, Action<Socket> connect)
    {
        try
        {
            connect(socket);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public static byte[] Serialize(SyslogMessage message, ISyslogMessageSerializer serializer)
    {
        using MemoryStream stream = new();
        serializer.Serialize(message, stream);
        return stream.ToArray();
    }

    public static IPAddress? LocalAddress(Socket? socket)
    {
        var address = (socket?.LocalEndPoint as IPEndPoint)?.Address;
        return address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address;
    }
}
