// Progress of a long job: a message and a percentage (negative while unknown).
namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    public class AsyncProgressInfo(string message, double progress)
    {
        public string Message { get; } = message;

        public double Progress { get; } = progress;
    }
}
