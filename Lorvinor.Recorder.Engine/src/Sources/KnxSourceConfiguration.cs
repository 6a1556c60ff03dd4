/*
 * Configuration for a source that connects to the building-automation bus. The JSON discriminator
 * "KnxSource" selects this type, and Source.Create turns it into a KnxSource.
 */
using Dahomey.Json.Attributes;
using Lorvinor.Recorder.Core.Events;
using Knx.Falcon;
using Knx.Falcon.Configuration;
using Knx.Falcon.KnxnetIp;
using System;
using System.Security;
using System.Text.Json.Serialization;

namespace Lorvinor.Recorder.Engine.Sources;

[JsonDiscriminator("KnxSource")]
public sealed class KnxSourceConfiguration : SourceConfiguration
{
    public string ConnectionString { get; set; }

    [System.ComponentModel.DefaultValue(KnxInterfaceMode.LinkLayer)]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public KnxInterfaceMode InterfaceMode { get; set; }

    [JsonConverter(typeof(JsonTimeSpanConverter))]
    public TimeSpan ReportBusload { get; set; }

    /// <summary>
    /// A zero ReportBusload is left out of the serialized JSON, so an unset value stays implicit.
    /// </summary>
    public bool ShouldSerializeReportBusload()
    {
        return ReportBusload != TimeSpan.Zero;
    }

    public SecureString Password { get; set; }

    /// <summary>
    /// Defaults to 60 seconds when the JSON does not set it.
    /// </summary>
    [JsonConverter(typeof(JsonTimeSpanConverter))]
    public TimeSpan RetryOpen { get; set; } = TimeSpan.FromSeconds(60);
}
