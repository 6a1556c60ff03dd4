// Stand-in for the Knx.Falcon SDK (served by no registry): the bus connection. No KNX interface is attached here, so
// frames come from a UDP feed instead: on ConnectAsync an IP connector (Type=KnxIpTunneling or KnxIpRouting) binds a
// UDP socket on HostAddress:IpPort (defaults 127.0.0.1 and 3671); each datagram received there is one raw cEMI frame
// (message code first) and is raised as KnxMessageReceived; an empty datagram stands for the interface's link going
// down or coming back and flips ConnectionState between Connected and Closed (frames are dropped while Closed).
// No USB device and no IP device is ever found. The SDK stays locked: Unlock refuses every answer, since the
// stand-in holds no key to check one against.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Knx.Falcon.Configuration;
using Knx.Falcon.Discovery;
using Knx.Falcon.KnxnetIp;
using Knx.Falcon.Logging;

namespace Knx.Falcon;

public enum BusConnectionState
{
    Closed,
    Connected,
}

public enum ConnectorMode
{
    LinkLayer,
    BusmonitorMode,
}

public enum ConnectorExceptionCause
{
    Unknown,
    NoSuccess,
    SendingFailed,
    Timeout,
    OperationCancelled,
    ConnectionLost,
    CommunicationError,
    MissingParameter,
    DeviceNotFound,
    UsbCommunicationError,
    ProtocolError,
    SendFrameError,
    NoMoreConnections,
    UnsupportedConnectorMode,
}

public sealed class ConnectorException(ConnectorExceptionCause cause, Exception? inner = null)
    : Exception($"Connector failed: {cause}", inner)
{
    public ConnectorExceptionCause Cause { get; } = cause;
}

public sealed class KnxMessageEventArgs(ReadOnlyMemory<byte> rawMessage) : EventArgs
{
    public ReadOnlyMemory<byte> RawMessage { get; } = rawMessage;
}

public sealed class KnxBus : IAsyncDisposable
{
    private readonly ConnectorParameters _parameters;
    private UdpFrameFeed? _feed;

    public KnxBus(ConnectorParameters connectorParameters)
    {
        _parameters = connectorParameters;
    }

    public BusConnectionState ConnectionState { get; private set; }

    public event EventHandler? ConnectionStateChanged;

    public event EventHandler<KnxMessageEventArgs>? KnxMessageReceived;

    public static bool Unlock(int manufacturerId, int keyVersion, Func<byte[], byte[]> respond)
    {
        // The stand-in holds no key, so whatever the answer to the challenge, it cannot be verified and is refused.
        try
        {
            respond(RandomNumberGenerator.GetBytes(128));
        }
        catch (Exception)
        {
            // A failing answer is refused like any other.
        }

        Logger.Factory?.GetLogger(nameof(KnxBus)).Warn($"Unlock refused for manufacturer {manufacturerId:X4}, key {keyVersion}");
        return false;
    }

    public static IEnumerable<UsbDeviceInfo> GetAttachedUsbDevices() => [];

    public static async IAsyncEnumerable<IpDeviceDiscoveryResult> DiscoverIpDevicesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield break;
    }

    public Task ConnectAsync() => ConnectAsync(ConnectorMode.LinkLayer);

    public Task ConnectAsync(ConnectorMode mode)
    {
        if (_parameters.Type == ConnectorType.Usb)
        {
            throw new ConnectorException(ConnectorExceptionCause.DeviceNotFound);
        }

        if (mode == ConnectorMode.BusmonitorMode && _parameters.Type == ConnectorType.IpRouting)
        {
            throw new ConnectorException(ConnectorExceptionCause.UnsupportedConnectorMode);
        }

        _feed = UdpFrameFeed.Open(_parameters.EndPoint!);
        Logger.Factory?.GetLogger(nameof(KnxBus)).Info($"Connected to {_parameters} in {mode}");
        SetState(BusConnectionState.Connected);
        _feed.Start(OnDatagram);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_feed is not null)
        {
            await _feed.DisposeAsync();
            _feed = null;
            SetState(BusConnectionState.Closed);
        }
    }

    private void OnDatagram(byte[] datagram)
    {
        if (datagram.Length == 0)
        {
            SetState(ConnectionState == BusConnectionState.Connected ? BusConnectionState.Closed : BusConnectionState.Connected);
        }
        else if (ConnectionState == BusConnectionState.Connected)
        {
            KnxMessageReceived?.Invoke(this, new KnxMessageEventArgs(datagram));
        }
    }

    private void SetState(BusConnectionState state)
    {
        if (ConnectionState == state)
        {
            return;
        }

        ConnectionState = state;
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
