using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Engine.Sinks;
using Microsoft.Extensions.DependencyInjection;
using static Lorvinor.Recorder.Tests.Engine.SinksTests;

namespace Lorvinor.Recorder.Tests.Engine;

public class SinksSyslogTests
{
    private sealed class Project : IProjectInformation
    {
        public DatapointTypeId GetDatapointTypeId(ushort groupAddress) => new(1, 1);
        public string GetGroupName(ushort groupAddress) => "Light";
        public string GetDeviceName(ushort individualAddress) => "Switch";
        public IEnumerable<SecureKey> GetGroupKeys(ushort groupAddress) => [];
        public IEnumerable<SecureKey> GetPointToPointKeys(ushort sourceAddress, ushort destAddress, bool tool) => [];
    }

    private const string Rfc5424 = @"^<14>1 2024-05-03T10:20:30\.123000\+00:00 \S+ Recorder sinks frame \[origin ip=""127\.0\.0\.1"" [^]]*\]" +
        @"\[meta sequenceId=""1""\]\[frame@55212\.1 source-address=""01\.01\.001"" destination-address=""01/2/003"" tpci=""TData"" apci=""AGroupValueWrite"" dpt=""1\.1"" value=""1""\] Light Switch$";

    private const string Rfc3164 = @"^<14>May  3 \d\d:\d\d:30 \S+ Recorder: Light Switch$";

    [Theory]
    [InlineData(SyslogTransport.Udp, SyslogSerializer.Rfc5424, Rfc5424)]
    [InlineData(SyslogTransport.Tcp, SyslogSerializer.Rfc5424, Rfc5424)]
    [InlineData(SyslogTransport.Udp, SyslogSerializer.Rfc3164, Rfc3164)]
    [InlineData(SyslogTransport.Tcp, SyslogSerializer.Rfc3164, Rfc3164)]
    public void SyslogSinkSendsNamedFramesToAServerOnThisMachine(SyslogTransport transport, SyslogSerializer serializer, string expected)
    {
        var services = new ServiceCollection().AddSingleton<IProjectInformation, Project>().BuildServiceProvider();
        var configuration = new SyslogSinkConfiguration
        {
            Transport = transport, Serializer = serializer, SyslogServer = "127.0.0.1",
            Config = new() { FrameEventFormat = "{DestinationName} {SourceName}" },
        };
        LoggerEvent[] frame = [new FrameEvent(T, "sinks", GroupWrite) { ServiceProvider = services }];

        byte[] message;
        if (transport == SyslogTransport.Udp)
        {
            using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            server.Client.ReceiveTimeout = 5000;
            configuration.SyslogPort = ((IPEndPoint)server.Client.LocalEndPoint!).Port;
            Feed(configuration, services, frame).OnCompleted();
            IPEndPoint? from = null;
            message = server.Receive(ref from);
        }
        else
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            configuration.SyslogPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            Feed(configuration, services, frame).OnCompleted();
            using var client = listener.AcceptTcpClient();
            listener.Stop();
            var stream = client.GetStream();
            stream.ReadTimeout = 5000;
            // octet counting: LEN SP MSG
            var length = 0;
            for (int b; (b = stream.ReadByte()) != ' ';)
                length = length * 10 + b - '0';
            message = new byte[length];
            stream.ReadExactly(message);
        }

        Assert.Matches(expected, Encoding.UTF8.GetString(message));
    }
}
