namespace Lorvinor.Recorder.Core.Events;

/// <summary>
/// The time stamp source for recorded events.
/// </summary>
public static class PreciseTime
{
    /// <summary>
    /// The current UTC time at the system clock's full resolution.
    /// </summary>
    public static DateTime UtcNow => DateTime.UtcNow;
}
