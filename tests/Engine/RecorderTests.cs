using Lorvinor.Recorder.Core.Dissector;
using Lorvinor.Recorder.Core.Dissector.ApplicationLayer;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.Engine.Sources;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Tests.Engine;

public class RecorderTests
{
    private const string Json = """
        {
          // sources and sinks are told apart by their type tag
          "sources": [
            { "$type": "RandomSource", "id": "usb1", "minDistance": 5, "maxDistance": 10 },
            { "$type": "RandomSource", "id": "ip1", "minDistance": 5, "maxDistance": 10 },
            { "$type": "KnxSource", "id": "off", "isEnabled": false, "connectionString": "Type=Usb", "reportBusload": "00:00:30", },
          ],
          "sinks": [
            { "$type": "PipeSink", "sources": "usb?" },
            { "$type": "DatabaseSink", "isEnabled": false, "flushPeriod": "00:00:02", "filter": "Frame.HopCount = 6" },
            { "$type": "ConsoleSink", "sourcesRegex": "^ip" },
          ],
          "metaData": "a.knxproj;b.csv"
        }
        """;

    private static async Task<RecorderConfiguration> Load(string json) =>
        await RecorderConfiguration.LoadAsync(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)));

    [Fact]
    public async Task ConfigurationLoadsAndSavesEveryValue()
    {
        var config = await Load(Json);
        var saved = new MemoryStream();
        await config.SaveAsync(saved);
        var reloaded = await Load(System.Text.Encoding.UTF8.GetString(saved.ToArray()));

        foreach (var c in new[] { config, reloaded })
        {
            Assert.Equal(["usb1", "ip1", "off"], c.Sources.Select(s => s.Id));
            var knx = Assert.IsType<KnxSourceConfiguration>(c.Sources[2]);
            Assert.False(knx.IsEnabled);
            Assert.Equal(TimeSpan.FromSeconds(30), knx.ReportBusload);
            Assert.Equal(5, Assert.IsType<RandomSourceConfiguration>(c.Sources[0]).MinDistance);
            Assert.Equal("usb?", Assert.IsType<PipeSinkConfiguration>(c.Sinks[0]).Sources);
            var database = Assert.IsType<DatabaseSinkConfiguration>(c.Sinks[1]);
            Assert.False(database.IsEnabled);
            Assert.Equal(TimeSpan.FromSeconds(2), database.FlushPeriod);
            Assert.Equal("Frame.HopCount = 6", database.Filter);
            Assert.Equal("^ip", Assert.IsType<ConsoleSinkConfiguration>(c.Sinks[2]).SourcesRegex);
            Assert.Equal("a.knxproj;b.csv", c.MetaData);
        }
    }

    [Fact]
    public async Task RecorderFeedsEachEnabledSinkTheEnabledSourcesItAccepts()
    {
        var dir = Directory.CreateTempSubdirectory().FullName.Replace("\\", "/");
        string Sink(string name, string match) => $$"""
            { "$type": "RollingFileSink", {{match}}, "baseDir": "{{dir}}", "flushPeriod": "00:00:00",
              "rollingStrategy": { "$type": "RollByEventData", "filePattern": "{{name}}.txt" } }
            """;
        var config = await Load($$"""
            {
              "sources": [
                { "$type": "RandomSource", "id": "usb1", "minDistance": 1, "maxDistance": 5 },
                { "$type": "RandomSource", "id": "ip1", "minDistance": 1, "maxDistance": 5 },
                { "$type": "RandomSource", "id": "usb2", "isEnabled": false }
              ],
              "sinks": [ {{Sink("usb", "\"sources\": \"usb?\"")}}, {{Sink("ip", "\"sourcesRegex\": \"^ip\"")}}, {{Sink("off", "\"isEnabled\": false")}} ]
            }
            """);

        var recorder = new Lorvinor.Recorder.Engine.Recorder(config, new ServiceCollection().BuildServiceProvider(), NullLogger<Lorvinor.Recorder.Engine.Recorder>.Instance);
        await recorder.OpenAsync();
        FrameEvent[] Frames(string name) =>
            RecorderStreamReader.Create(Path.Combine(dir, name + ".txt"), new ServiceCollection().BuildServiceProvider()).Read().OfType<FrameEvent>().ToArray();
        SinksTests.WaitFor(() => Frames("usb").Length > 0 && Frames("ip").Length > 0);
        await recorder.DisposeAsync();

        Assert.NotEmpty(Frames("usb"));
        Assert.All(Frames("usb"), f => Assert.Equal("usb1", f.Interface));
        Assert.NotEmpty(Frames("ip"));
        Assert.All(Frames("ip"), f => Assert.Equal("ip1", f.Interface));
        Assert.False(File.Exists(Path.Combine(dir, "off.txt")));

        // RandomSource sends valid group writes with four data octets.
        Assert.All(Frames("usb"), f =>
        {
            var message = KnxMessage.Create(f.RawData);
            Assert.Equal(Apci.AGroupValueWrite, message.Apci);
            Assert.IsType<GroupAddress>(message.DestinationAddress);
            Assert.Equal(4, ((GroupValueAsdu)message.Asdu).RawValue.Length);
        });
    }
}
