// Stand-in for the Knx.Falcon SDK (served by no registry): the IP transport, here a UDP socket whose datagrams are cEMI frames.
using System.Net;
using System.Net.Sockets;

namespace Knx.Falcon.KnxnetIp;

internal sealed class UdpFrameFeed : IAsyncDisposable
{
    private readonly UdpClient _client;
    private readonly CancellationTokenSource _stop = new();
    private Task _loop = Task.CompletedTask;

    private UdpFrameFeed(UdpClient client)
    {
        _client = client;
    }

    // Binds at once; datagrams wait in the socket until Start.
    public static UdpFrameFeed Open(IPEndPoint endPoint)
    {
        try
        {
            return new UdpFrameFeed(new UdpClient(endPoint));
        }
        catch (SocketException e)
        {
            throw new ConnectorException(ConnectorExceptionCause.CommunicationError, e);
        }
    }

    public void Start(Action<byte[]> onDatagram)
    {
        _loop = Task.Run(() => ReceiveLoopAsync(onDatagram));
    }

    private async Task ReceiveLoopAsync(Action<byte[]> onDatagram)
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await _client.ReceiveAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException)
            {
                // E.g. an ICMP port-unreachable reported for an earlier send; the socket stays usable.
                continue;
            }

            onDatagram(result.Buffer);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _loop;
        _client.Dispose();
        _stop.Dispose();
    }
}
