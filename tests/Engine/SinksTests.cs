using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.Live;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.Engine.Sources;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using EngineRecorder = Lorvinor.Recorder.Engine.Recorder;

namespace Lorvinor.Recorder.Tests.Engine;

public class SinksTests
{
    internal static readonly IServiceProvider Services = new ServiceCollection().BuildServiceProvider();
    internal static readonly DateTime T = new(2024, 5, 3, 10, 20, 30, 123, DateTimeKind.Utc);
    internal static readonly byte[] GroupWrite = Convert.FromHexString("2900BCE011010A03010081"); // 1.1.1 -> 1/2/3, value 1

    internal static LoggerEvent[] Events(DateTime t) =>
    [
        new FrameEvent(t, "sinks", GroupWrite),
        new MetaEvent(t.AddMilliseconds(1), "sinks", MetaEventType.ConnectionLost),
        new BusloadEvent(t.AddMilliseconds(2), "sinks", 12, 40),
    ];

    // Type, UTC time and data: what every recording format keeps.
    internal static string[] Describe(IEnumerable<LoggerEvent> events) =>
        events.Select(e => $"{e.ShortEventTypeName} {e.Timestamp.ToUniversalTime():O} {e.FormattedData}").ToArray();

    internal static Sink Feed(SinkConfiguration configuration, IServiceProvider services, IEnumerable<LoggerEvent> events)
    {
        var sink = Sink.Create(configuration, services);
        sink.Open();
        foreach (var e in events)
            sink.OnNext(e);
        return sink;
    }

    internal static string TempDir() => Directory.CreateTempSubdirectory("sinks").FullName;

    internal static void WaitFor(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!Try(condition))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(20);
        }
    }

    private static bool Try(Func<bool> condition)
    {
        try { return condition(); }
        catch (Exception) { return false; }
    }

    private sealed class Collector : IObserver<LoggerEvent>
    {
        public readonly ConcurrentQueue<LoggerEvent> Events = new();
        public IDisposable? UnsubscribeOnNext;
        public void OnNext(LoggerEvent value) { Events.Enqueue(value); UnsubscribeOnNext?.Dispose(); }
        public void OnError(Exception error) { }
        public void OnCompleted() { }
    }

    // The console lines of this class's events (other tests may write to the console meanwhile).
    private static string[] ConsoleLines(ConsoleSinkConfiguration configuration)
    {
        var output = new StringWriter();
        var saved = Console.Out;
        Console.SetOut(output);
        try
        {
            Feed(configuration, Services, Events(T)).OnCompleted();
        }
        finally
        {
            Console.SetOut(saved);
        }
        return output.ToString().Split(Environment.NewLine).Where(l => l.Contains("sinks")).ToArray();
    }

    [Fact]
    public void ConsoleSinkPrintsOneFormattedLinePerEvent()
    {
        string Time(int ms) => T.AddMilliseconds(ms).ToLocalTime().ToString(@"HH\:mm\:ss\.fff");
        Assert.Equal(
            [$"T {Time(0)} 2900BCE011010A03010081 sinks", $"M {Time(1)} ConnectionLost sinks", $"L {Time(2)} 12/40 sinks"],
            ConsoleLines(new ConsoleSinkConfiguration()));
    }

    [Theory]
    [InlineData(null, "frame 2900BCE011010A03010081|meta ConnectionLost|load 12/40")]
    [InlineData("Frame.DestinationAddress = 1/2/3", "frame 2900BCE011010A03010081")]
    [InlineData("Frame.DestinationAddress = 1/2/4", "")]
    [InlineData("NOT Frame", "meta ConnectionLost|load 12/40")]
    [InlineData("Meta.Type = ConnectionLost OR Busload.Mean > 20", "meta ConnectionLost")]
    public void SinkFilterSelectsTheEventsWritten(string? filter, string expected)
    {
        var configuration = new ConsoleSinkConfiguration
        {
            Filter = filter,
            Config = new() { FrameEventFormat = "frame {D} {I}", MetaEventFormat = "meta {D} {I}", BusloadEventFormat = "load {D} {I}" },
        };
        Assert.Equal(expected, string.Join("|", ConsoleLines(configuration).Select(l => l[..^" sinks".Length])));
    }

    [Fact]
    public async Task DatabaseSinkStoresTheRecordedEventsInItsTable()
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(TempDir(), "trace.db"), Pooling = false }.ToString();
        var configuration = new RecorderConfiguration
        {
            Sources = [new RandomSourceConfiguration { Id = "random", MinDistance = 1, MaxDistance = 10 }],
            Sinks = [new DatabaseSinkConfiguration { ConnectionString = connectionString, FlushPeriod = TimeSpan.FromMilliseconds(50) }],
        };
        await using (var recorder = new EngineRecorder(configuration, Services, NullLogger<EngineRecorder>.Instance))
        {
            await recorder.OpenAsync();
            WaitFor(() =>
            {
                using var table = RecorderDatabaseReader.Create(SqliteFactory.Instance, connectionString, "Trace");
                return table.Read().OfType<FrameEvent>().Any();
            });
        }

        using var reader = RecorderDatabaseReader.Create(SqliteFactory.Instance, connectionString, "Trace");
        var events = reader.Read().ToList();
        Assert.Equal(MetaEventType.RecordingStarted, Assert.IsType<MetaEvent>(events[0]).Type);
        // The recorder unsubscribes its sinks before it closes the sources, so no RecordingStopped arrives.
        Assert.NotEmpty(events[1..]);
        Assert.All(events[1..], e => Assert.True(Assert.IsType<FrameEvent>(e).IsValidMessage));
        Assert.All(events, e => Assert.Equal("random", e.Interface));
    }

    [Fact]
    public void DatabaseSinkKeepsEventsThatAFlushFailedToStore()
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(TempDir(), "trace.db"), Pooling = false }.ToString();
        void Sql(string sql)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            new SqliteCommand(sql, connection).ExecuteNonQuery();
        }

        var sink = Feed(new DatabaseSinkConfiguration { ConnectionString = connectionString, FlushPeriod = TimeSpan.FromMilliseconds(50) }, Services, []);
        Sql("ALTER TABLE Trace RENAME TO Away"); // the timer's flushes fail meanwhile
        foreach (var e in Events(T))
            sink.OnNext(e);
        Thread.Sleep(1000); // long enough for a timer flush to run (the pool may be slow to start its first)
        Sql("ALTER TABLE Away RENAME TO Trace");
        sink.OnCompleted();

        using var reader = RecorderDatabaseReader.Create(SqliteFactory.Instance, connectionString, "Trace");
        Assert.Equal(Describe(Events(T)), Describe(reader.Read()));
    }

    [DllImport("libc")]
    private static extern int dup(int fd);

    [Fact]
    public void PipeSinkFeedsAnObservablePipe()
    {
        using var pipe = new ObservablePipe(Services);
        var received = new Collector();
        pipe.Subscribe(received);
        pipe.Start();
        // As when the handle goes to another process: the sink gets its own copy of the client
        // handle and the pipe drops its local one (else both would close the same descriptor).
        var handle = dup(int.Parse(pipe.PipeHandle)).ToString();
        pipe.DisposeLocalCopyOfClientHandle();
        var sink = Feed(new PipeSinkConfiguration { PipeHandle = handle }, Services, Events(T));
        WaitFor(() => received.Events.Count == 3);
        sink.OnCompleted();
        pipe.Stop();

        Assert.Equal(Describe(Events(T)), Describe(received.Events));
        Assert.All(received.Events, e => Assert.Equal("sinks", e.Interface));
    }

    [Fact]
    public void ObservableFileFollowsAGrowingTextRecording()
    {
        var path = Path.Combine(TempDir(), "live.txt");
        var events = Events(T);
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        using var writer = RecorderStreamWriter.Create(stream, Services, FileFormat.Text);
        writer.OnOpen();
        writer.Write(events[0]);
        writer.Flush();

        using var file = new ObservableFile(path, Services);
        var once = new Collector(); // unsubscribes while it is called; the observers after it still get the event
        once.UnsubscribeOnNext = file.Subscribe(once);
        var received = new Collector();
        file.Subscribe(received);
        file.Start();
        Assert.Single(received.Events);

        writer.Write(events[1..]);
        writer.Flush();
        WaitFor(() => received.Events.Count == 3);
        Assert.Equal(Describe(events), Describe(received.Events));
        Assert.Single(once.Events);
    }
}
