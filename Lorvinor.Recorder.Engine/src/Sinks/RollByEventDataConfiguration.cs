/*
 * Configuration for rolling text files named from FilePattern, selected by the "RollByEventData"
 * discriminator. SyncByArchiveAttribute defaults to true only on Windows.
 */
using Dahomey.Json.Attributes;
using System;

namespace Lorvinor.Recorder.Engine.Sinks;
[JsonDiscriminator("RollByEventData")]
public class RollByEventDataConfiguration : RollingFileStrategyConfiguration
{
    public string FilePattern { get; set; } = "Trace-{L:yyyy-MM-dd}.txt";

    public bool SyncByArchiveAttribute { get; set; } = OperatingSystem.IsWindows();
}
