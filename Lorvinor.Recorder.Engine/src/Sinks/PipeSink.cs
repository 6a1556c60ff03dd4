/*
 * Sink that streams events as text through the writing end of an anonymous pipe whose handle
 * string comes from the configuration. Open wraps the pipe in a RecorderTextWriter with AutoFlush
 * set and calls OnOpen. Each event is then written straight to that writer. OnCompleted closes and
 * disposes the writer before the pipe stream.
 */
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Lorvinor.Recorder.Engine.Live;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Net.Sockets;
using System.IO.Pipes;
using Microsoft.Extensions.DependencyInjection;

namespace Lorvinor.Recorder.Engine.Sinks;

[JsonDiscriminator("PipeSink")]
public class PipeSinkConfiguration : SinkConfiguration
{
    public string PipeHandle { get; set; }
}

public class PipeSink : Sink
{
    private readonly ILogger<ObservableStream> _logger;
    private AnonymousPipeClientStream _stream;
    private RecorderTextWriter _writer;

    public PipeSink(SinkConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        _logger = ServiceProvider.GetService<ILogger<ObservableStream>>() ?? new NullLogger<ObservableStream>();
    }

    public override void Open()
    {
        // The cast throws InvalidCastException if the sink was built with another configuration
        // type.
        _stream = new AnonymousPipeClientStream(PipeDirection.Out, ((PipeSinkConfiguration)Configuration).PipeHandle);
        _writer = new(_stream, ServiceProvider) { AutoFlush = true };
        _writer.OnOpen();
    }

    public override void OnCompleted()
    {
        // The writer is closed first because it writes through the stream.
        if (_writer is not null)
        {
            _writer.OnClose();
            _writer.Dispose();
            _writer = null;
        }
        if (_stream is not null)
        {
            _stream.Dispose();
            _stream = null;
        }
    }

    protected override void WriteEvent(FrameEvent frameReceivedEvent)
    {
        _logger.LogDebug("Pipe > {0}", frameReceivedEvent.ToString());
        // Events that arrive before Open or after OnCompleted are skipped because the writer is
        // null.
        _writer?.Write(frameReceivedEvent);
    }

    protected override void WriteEvent(MetaEvent metaEvent)
    {
        _writer?.Write(metaEvent);
    }

    protected override void WriteEvent(BusloadEvent busloadEvent)
    {
        _writer?.Write(busloadEvent);
    }

    public override string ToString()
    {
        return "PipeSink";
    }
}
