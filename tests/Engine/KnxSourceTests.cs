/*
 * Runs KnxSource over real loopback UDP: the tests build the source from JSON configuration, feed
 * it frames and empty datagrams, and collect the events it pushes to this test class as observer.
 * Waits poll the collected events, because events arrive on the receive thread.
 */
using System.Net;
using System.Net.Sockets;
using Knx.Falcon;
using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Engine.Sources;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Tests.Engine;

/// <summary>
/// KnxSource against the Knx.Falcon stand-in, whose bus receives cEMI frames as UDP datagrams on 127.0.0.1.
/// The tests start behind the project's own unlock check: KnxSource's unlocked flag is set, so the SDK is never asked.
/// </summary>
public class KnxSourceTests : IObserver<LoggerEvent>
{
    /// <summary>
    /// Events arrive on the receive thread, so every read and write of this list takes its lock.
    /// </summary>
    private readonly List<LoggerEvent> _events = [];
    private readonly int _port;

    public KnxSourceTests()
    {
        typeof(KnxSource).GetNestedType("Falcon", System.Reflection.BindingFlags.NonPublic)!
            .GetField("_unlocked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, true);
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    void IObserver<LoggerEvent>.OnNext(LoggerEvent value) { lock (_events) _events.Add(value); }
    void IObserver<LoggerEvent>.OnError(Exception error) { }
    void IObserver<LoggerEvent>.OnCompleted() { }

    private async Task<KnxSource> Open(string settings = "")
    {
        // The settings text is spliced in after the connection string, so it must start with a
        // comma. The $$ raw string lets {{_port}} interpolate while single braces stay JSON.
        var config = await global::Lorvinor.Recorder.Engine.RecorderConfiguration.LoadAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes($$"""
            { "sources": [ { "$type": "KnxSource", "id": "ip", "connectionString": "Type=KnxIpTunneling;HostAddress=127.0.0.1;IpPort={{_port}}" {{settings}} } ] }
            """)));
        var source = (KnxSource)Source.Create(config.Sources[0], new ServiceCollection().BuildServiceProvider());
        source.Subscribe(this);
        await source.OpenAsync();
        return source;
    }

    private void Send(string hex)
    {
        using var client = new UdpClient();
        var data = Convert.FromHexString(hex);
        client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, _port));
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, so about 5 s before it throws. When repeat is given, it
    /// runs before every check, which lets a frame be resent until someone receives it.
    /// </summary>
    private async Task<T[]> WaitFor<T>(int count, Func<T, bool>? match = null, Action? repeat = null) where T : LoggerEvent
    {
        for (var i = 0; i < 100; i++)
        {
            repeat?.Invoke();
            lock (_events)
            {
                var found = _events.OfType<T>().Where(match ?? (_ => true)).ToArray();
                if (found.Length >= count)
                    return found;
            }

            await Task.Delay(50);
        }

        throw new TimeoutException(typeof(T).Name);
    }

    private MetaEventType[] MetaTypes() { lock (_events) return _events.OfType<MetaEvent>().Select(e => e.Type).ToArray(); }

    [Fact]
    public async Task ReceivedFrameBecomesAFrameEvent()
    {
        await using var source = await Open();
        Send("2900BCE011010A03010081");

        var frame = (await WaitFor<FrameEvent>(1))[0];
        Assert.Equal("ip", frame.Interface);
        Assert.Equal(0x1101, (ushort)frame.Message!.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A03), frame.Message.DestinationAddress);
        Assert.Equal(Convert.FromHexString("2900BCE011010A03010081"), frame.RawData);
        // Only two meta events are expected before the source is disposed; RecordingStopped comes
        // at disposal.
        Assert.Equal([MetaEventType.RecordingStarted, MetaEventType.ConnectionEstablished], MetaTypes());
    }

    [Fact]
    public async Task BusmonitorModeRecordsBusmonitorFramesAndFrameLoss()
    {
        await using var source = await Open(""", "interfaceMode": "Busmon" """);
        // This busmonitor frame must produce both a KnxMessageBusmonTp frame event and an
        // InterfaceFrameLoss meta event.
        Send("2B03030108BC11020A04E1008100");

        var frame = (await WaitFor<FrameEvent>(1))[0];
        var message = Assert.IsType<KnxMessageBusmonTp>(frame.Message);
        Assert.Equal(0x1102, (ushort)message.SourceAddress);
        Assert.Equal(new GroupAddress(0x0A04), message.DestinationAddress);
        Assert.Contains(MetaEventType.InterfaceFrameLoss, MetaTypes());
    }

    [Fact]
    public async Task ConnectionStateChangesBecomeMetaEvents()
    {
        await using (var source = await Open())
        {
            Send(""); // the stand-in's link goes down
            await Task.Delay(300);
            Send(""); // and comes back
            // Four events: started, established, lost and established again. Disposal at the end
            // of the block adds RecordingStopped as the fifth.
            await WaitFor<MetaEvent>(4);
        }

        Assert.Equal(
            [MetaEventType.RecordingStarted, MetaEventType.ConnectionEstablished, MetaEventType.ConnectionLost, MetaEventType.ConnectionEstablished, MetaEventType.RecordingStopped],
            MetaTypes());
    }

    [Fact]
    public async Task ReportsBusloadWhenSet()
    {
        // The reporting interval is one second; twenty frames are sent right away.
        await using var source = await Open(""", "reportBusload": "00:00:01" """);
        for (var i = 0; i < 20; i++)
            Send("2900BCE011010A03010081");

        // A report made before the frames were counted is valid and carries 0.
        var load = (await WaitFor<BusloadEvent>(1, e => e.Maximum > 0))[0];
        Assert.Equal("ip", load.Interface);
        Assert.True(load.Maximum > 0);
    }

    [Fact]
    public async Task FailedConnectWithTransientCauseIsRetried()
    {
        var blocker = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port)); // the port is taken: the connect fails
        // With a 0.2 s retry interval, OpenAsync returns even though the first connect fails.
        await using var source = await Open(""", "retryOpen": "00:00:00.2" """);
        // Retries that fail while the port is still taken each add a ConnectionLost.
        Assert.Equal([MetaEventType.RecordingStarted, MetaEventType.ConnectionLost], MetaTypes()[..2]);

        blocker.Dispose();
        // The frame is resent until the retried connection receives it.
        await WaitFor<FrameEvent>(1, repeat: () => Send("2900BCE011010A03010081"));
        // After the port is freed, a retry connects and the newest meta event is
        // ConnectionEstablished.
        Assert.Equal(MetaEventType.ConnectionEstablished, MetaTypes()[^1]);
    }

    [Fact]
    public async Task FailedConnectWithoutRetryFailsTheOpen()
    {
        using var blocker = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
        // A zero retry interval means no retry, so the ConnectorException from the failed connect
        // reaches the caller. RecordingStarted and ConnectionLost are still recorded.
        await Assert.ThrowsAsync<ConnectorException>(() => Open(""", "retryOpen": "00:00:00" """));
        Assert.Equal([MetaEventType.RecordingStarted, MetaEventType.ConnectionLost], MetaTypes());
    }

    [Fact]
    public async Task CloseStopsAPendingRetry()
    {
        var blocker = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port));
        // The source is disposed while its 0.1 s retry is still pending.
        await (await Open(""", "retryOpen": "00:00:00.1" """)).DisposeAsync();
        blocker.Dispose();
        // This waits five retry intervals after the port is freed; any retry still running would
        // connect within that time.
        await Task.Delay(500);
        Send("2900BCE011010A03010081");
        await Task.Delay(200);

        Assert.Equal(MetaEventType.RecordingStopped, MetaTypes()[^1]);
        lock (_events) Assert.Empty(_events.OfType<FrameEvent>());
        // Binding succeeds only if no retried connection has taken the port.
        using var unbound = new UdpClient(new IPEndPoint(IPAddress.Loopback, _port)); // no bus holds the port
    }
}
