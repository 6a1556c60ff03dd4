// A command that runs a task with progress and cancellation; it cannot run twice at once, and a failure ends in Error.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace Lorvinor.Recorder.RecorderUI.ViewModel
{
    /// <summary>
    /// Create adapts a task without a result to AsyncCommand&lt;object&gt;: the task is awaited and
    /// null is returned.
    /// </summary>
    public static class AsyncCommand
    {
        public static AsyncCommand<object> Create(Func<IProgress<AsyncProgressInfo>, CancellationToken, Task> command, IProgress<AsyncProgressInfo> progress, Func<bool> canExecute) =>
            new(async (p, cancel) => { await command(p, cancel); return null; }, progress, canExecute);
    }

    public class AsyncCommand<TResult>(Func<IProgress<AsyncProgressInfo>, CancellationToken, Task<TResult>> command, IProgress<AsyncProgressInfo> progress, Func<bool> canExecute)
        : ObservableObject, IAsyncCommand
    {
        /// <summary>
        /// Non-null exactly while a run is in progress. CanExecute uses it to block a second run,
        /// and CancelCommand uses it to enable cancelling.
        /// </summary>
        private CancellationTokenSource _cancel;
        private string _error;

        public string Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        /// <summary>
        /// A new RelayCommand is built on each access. It cancels the current run's token source,
        /// if any.
        /// </summary>
        public ICommand CancelCommand => new RelayCommand(() => _cancel?.Cancel(), () => _cancel != null);

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested lets the InvalidateRequerySuggested calls in
            // ExecuteAsync refresh the enabled state of bound controls.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _cancel == null && canExecute();

        /// <summary>
        /// As async void, Execute must catch every exception itself. A cancellation clears Error,
        /// and any other failure stores its message.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                await ExecuteAsync(progress, parameter);
            }
            catch (Exception e)
            {
                Error = e is OperationCanceledException ? null : e.Message;
            }
        }

        /// <summary>
        /// Exceptions pass through to the caller. Only Execute turns them into Error.
        /// </summary>
        public async Task ExecuteAsync(IProgress<AsyncProgressInfo> progress, object parameter)
        {
            Error = null;
            _cancel = new CancellationTokenSource();
            CommandManager.InvalidateRequerySuggested();
            try
            {
                await command(progress, _cancel.Token);
            }
            finally
            {
                // Runs on success, failure or cancellation alike, so the command can run again and
                // its controls are re-enabled.
                _cancel = null;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
