using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// Command that reports progress.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        /// <summary>
        /// Returns a task that completes (or gets an exception) when the command is done.
        /// </summary>
        Task ExecuteAsync(IProgress<AsyncProgressInfo> progress, object parameter);
    }
}
