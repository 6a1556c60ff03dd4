/*
 * Sink that queues events in a concurrent buffer and writes them through a RecorderDatabaseWriter.
 * With a nonzero FlushPeriod, a one-shot timer drains the queue and re-arms itself after each
 * flush. With a zero period, every event is flushed as soon as it is queued. OnCompleted stops the
 * timer, drains what remains and closes the writer.
 */
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Threading;

namespace Lorvinor.Recorder.Engine.Sinks;

[JsonDiscriminator("DatabaseSink")]
public class DatabaseSinkConfiguration : SinkConfiguration
{
    /// <summary>
    /// The provider names, connection string and table name are passed as given to
    /// RecorderDatabaseWriter.Create.
    /// </summary>
    public string ProviderTypeName { get; set; } = "Microsoft.Data.Sqlite.SqliteFactory";

    public string ProviderAssemblyName { get; set; } = "Microsoft.Data.Sqlite";

    public string ConnectionString { get; set; } = "";

    public string TableName { get; set; } = "Trace";

    public DatabaseSinkConfiguration()
    {
        // Defaults to five seconds. Zero switches the sink to writing each event immediately.
        FlushPeriod = TimeSpan.FromSeconds(5);
    }

    [JsonConverter(typeof(JsonTimeSpanConverter))]
    public TimeSpan FlushPeriod { get; set; }
}

public class DatabaseSink : Sink<DatabaseSinkConfiguration>
{
    private readonly ILogger<DatabaseSink> _logger;
    private readonly ConcurrentQueue<LoggerEvent> _buffer = new ConcurrentQueue<LoggerEvent>();
    private RecorderDatabaseWriter _writer;
    private Timer _timer;

    public DatabaseSink(DatabaseSinkConfiguration configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider)
    {
        // Falls back to a no-op logger when none is registered.
        _logger = ServiceProvider.GetService<ILogger<DatabaseSink>>() ?? new NullLogger<DatabaseSink>();
    }

    public override void Open()
    {
        OpenConnection();
        if (Configuration.FlushPeriod != TimeSpan.Zero)
        {
            // A zero period makes the timer fire once after FlushPeriod. Flush re-arms it, so the
            // next interval counts from the end of the previous flush and timer flushes do not
            // overlap.
            _timer = new Timer(Flush, null, Configuration.FlushPeriod, TimeSpan.Zero);
        }
    }

    private void Flush(object unused)
    {
        Flush();
    }

    private void Flush()
    {
        // Drains everything queued, including events enqueued while the loop runs.
        while (_buffer.TryDequeue(out var evt))
        {
            _writer?.Write(evt);
        }
        try
        {
            _writer?.Flush();
        }
        catch (Exception ex)
        {
            // The writer keeps the events it could not store and tries them again on the next flush.
            _logger.LogError(ex, "Flush to {0} failed", Configuration.TableName);
        }
        if (Configuration.FlushPeriod != TimeSpan.Zero)
        {
            _timer?.Change(Configuration.FlushPeriod, TimeSpan.Zero);
        }
    }

    public override void OnCompleted()
    {
        // The timer is disposed before the final flush, so no later timer callback re-arms it.
        if (_timer is not null)
        {
            _timer.DisposeAsync().AsTask().Wait(); // also waits for a flush already running on the timer
            _timer = null;
        }
        Flush();
        CloseConnection();
    }

    protected override void WriteEvent(FrameEvent value)
    {
        _buffer.Enqueue(value);
        if (Configuration.FlushPeriod == TimeSpan.Zero)
        {
            Flush();
        }
    }

    protected override void WriteEvent(MetaEvent value)
    {
        _buffer.Enqueue(value);
        if (Configuration.FlushPeriod == TimeSpan.Zero)
        {
            Flush();
        }
    }

    protected override void WriteEvent(BusloadEvent value)
    {
        _buffer.Enqueue(value);
        if (Configuration.FlushPeriod == TimeSpan.Zero)
        {
            Flush();
        }
    }

    private void CloseConnection()
    {
        if (_writer is not null)
        {
            _writer.OnClose();
            _writer.Dispose();
            _writer = null;
        }
    }

    private void OpenConnection()
    {
        // Any existing writer is closed first, so at most one connection is open at a time.
        CloseConnection();
        _writer = RecorderDatabaseWriter.Create(Configuration.ProviderTypeName, Configuration.ProviderAssemblyName, Configuration.ConnectionString, Configuration.TableName, ServiceProvider);
        _writer.OnOpen();
    }

    public override string ToString() => "DatabaseSink " + Configuration.ConnectionString;
}
