/*
 * Sink that prints each event as one console line using a format string, with meta events in
 * magenta and busload events in cyan. The formats come from the configuration, falling back to
 * DefaultConfig when none is set. A null format silences that kind of event.
 */
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using System;
using System.Text.Json.Serialization;

namespace Lorvinor.Recorder.Engine.Sinks;

[JsonDiscriminator("ConsoleSink")]
public class ConsoleSinkConfiguration : SinkConfiguration
{
    public RecorderTextWriterConfig Config { get; set; }

    /// <summary>
    /// Config is written to JSON only when it is set, is not the DefaultConfig instance, and
    /// differs from the defaults in at least one of the four values. A separate object that holds
    /// the default formats is therefore omitted as well.
    /// </summary>
    public bool ShouldSerializeConfig()
    {
        return Config is not null
            && !ReferenceEquals(Config, DefaultConfig)
            && (Config.Prolog != DefaultConfig.Prolog
                || Config.FrameEventFormat != DefaultConfig.FrameEventFormat
                || Config.MetaEventFormat != DefaultConfig.MetaEventFormat
                || Config.BusloadEventFormat != DefaultConfig.BusloadEventFormat);
    }

    /// <summary>
    /// The write methods read formats through this property, so a missing Config behaves like
    /// DefaultConfig.
    /// </summary>
    [JsonIgnore]
    public RecorderTextWriterConfig EvaluatedConfig => Config ?? DefaultConfig;

    [JsonIgnore]
    public static readonly RecorderTextWriterConfig DefaultConfig = new()
    {
        FrameEventFormat = "T {L:HH\\:mm\\:ss\\.fff} {D} {I}",
        MetaEventFormat = "M {L:HH\\:mm\\:ss\\.fff} {D} {I}",
        BusloadEventFormat = "L {L:HH\\:mm\\:ss\\.fff} {D} {I}"
    };
}

public class ConsoleSink : Sink<ConsoleSinkConfiguration>
{
    public ConsoleSink(ConsoleSinkConfiguration configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider)
    {
    }

    protected override void WriteEvent(FrameEvent frameReceivedEvent)
    {
        if (Configuration.EvaluatedConfig.FrameEventFormat != null)
        {
            // Frames are printed in the current console colour.
            Console.Out.WriteLine(frameReceivedEvent.Format(Configuration.EvaluatedConfig.FrameEventFormat, null, ServiceProvider));
        }
    }

    protected override void WriteEvent(MetaEvent metaEvent)
    {
        if (Configuration.EvaluatedConfig.MetaEventFormat != null)
        {
            // Color is disposed even if formatting throws, so the previous foreground colour is
            // restored.
            using (var color = new Color(ConsoleColor.Magenta))
            {
                Console.Out.WriteLine(metaEvent.Format(Configuration.EvaluatedConfig.MetaEventFormat, null, ServiceProvider));
            }
        }
    }

    protected override void WriteEvent(BusloadEvent busloadEvent)
    {
        if (Configuration.EvaluatedConfig.BusloadEventFormat != null)
        {
            using (var color = new Color(ConsoleColor.Cyan))
            {
                Console.Out.WriteLine(busloadEvent.Format(Configuration.EvaluatedConfig.BusloadEventFormat, null, ServiceProvider));
            }
        }
    }

    public override string ToString()
    {
        return "Console";
    }

    /// <summary>
    /// Saves the foreground colour on construction and restores it on Dispose. Nested uses restore
    /// colours in reverse order.
    /// </summary>
    private class Color : IDisposable
    {
        private readonly ConsoleColor _originalForeground;

        public Color(ConsoleColor foreground)
        {
            _originalForeground = Console.ForegroundColor;
            Console.ForegroundColor = foreground;
        }
        public void Dispose()
        {
            Console.ForegroundColor = _originalForeground;
        }
    }
}
