using System.Collections.Generic;
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

/// <summary>
/// Reader for RecorderDB files.
/// </summary>
public interface IRecorderReader : IDisposable
{
    /// <summary>
    /// Tries to read the stream until <see cref="Stream.ReadByte" /> returns -1, returning all events it could find.
    /// </summary>
    /// <returns>All events found in the stream.</returns>
    IEnumerable<LoggerEvent> Read();
}
