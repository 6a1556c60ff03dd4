/*
 * Describes a syslog sink: its transport, server, port, message format, app name and per-event
 * format strings. The unset values fall back to defaults through the Evaluated properties, and the
 * ShouldSerialize methods leave default values out of the written configuration.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Serialization;

namespace Lorvinor.Recorder.Engine.Sinks;

[JsonDiscriminator("SyslogSink")]
public class SyslogSinkConfiguration : SinkConfiguration
{
    /// <summary>
    /// The app name is written only when it differs from "Recorder".
    /// </summary>
    public bool ShouldSerializeAppName()
    {
        return AppName != DefaultAppName;
    }

    [JsonIgnore]
    public static readonly RecorderTextWriterConfig DefaultConfig = new() { FrameEventFormat = "{D}", MetaEventFormat = "{D}", BusloadEventFormat = "{D}"};

    public RecorderTextWriterConfig? Config { get; set; }

    public bool ShouldSerializeConfig()
    {
        // A missing config, or the default instance itself, is not written. A separate instance is
        // written only when at least one of its three format strings differs from "{D}".
        if (Config == null || Config == DefaultConfig)
            return false;
        return Config.FrameEventFormat != DefaultConfig.FrameEventFormat ||
               Config.MetaEventFormat != DefaultConfig.MetaEventFormat ||
                Config.BusloadEventFormat != DefaultConfig.BusloadEventFormat;
    }

    [JsonIgnore]
    public RecorderTextWriterConfig EvaluatedConfig => Config ?? DefaultConfig;

    public const string DefaultAppName = "Recorder";

    [JsonIgnore]
    public string EvaluatedAppName => AppName ?? DefaultAppName;

    public string AppName { get; set; } = DefaultAppName;

    [DefaultValue(SyslogTransport.Udp)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SyslogTransport Transport { get; set; } = SyslogTransport.Udp;

    [DefaultValue("localhost")]
    public string SyslogServer { get; set; } = "localhost";

    public const int DefaultPort = 514;

    [DefaultValue(DefaultPort)]
    public int SyslogPort { get; set; } = DefaultPort;

    [DefaultValue(SyslogSerializer.Rfc5424)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SyslogSerializer Serializer { get; set; } = SyslogSerializer.Rfc5424;
}
