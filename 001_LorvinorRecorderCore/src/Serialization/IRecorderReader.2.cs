using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Core.Serialization;

public interface IRecorderReader : IDisposable
{
    IEnumerable<LoggerEvent> Read();
}
