/*
 * Receives recorded events from another process through an inbound anonymous pipe. The pipe's
 * inheritable client handle is exposed as a string for that process. Start opens the pipe and
 * polls it every 100 ms on a background task until Stop cancels the token and closes the stream.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvinor.Recorder.Engine.Live;

public class ObservablePipe : ObservableStream
{
    private readonly AnonymousPipeServerStream _pipe;
    private Task _readTask;
    private CancellationTokenSource _stopReadTask;

    public ObservablePipe(IServiceProvider serviceProvider)
        : base(serviceProvider)
    {
        _pipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable);
    }

    public string PipeHandle => _pipe.GetClientHandleAsString();

    /// <summary>
    /// Call this once the client handle has been passed on, so that the end of the stream depends
    /// on the other process closing its copy.
    /// </summary>
    public void DisposeLocalCopyOfClientHandle()
    {
        _pipe.DisposeLocalCopyOfClientHandle();
    }

    protected override Stream CreateStream()
    {
        // The stream is the pipe itself, so CloseStream disposes the pipe.
        return _pipe;
    }


    public void Start()
    {
        OpenStream();

        _stopReadTask = new CancellationTokenSource();
        _readTask = Task.Run(async () =>
            {
                while (!_stopReadTask.IsCancellationRequested)
                {
                    ReadLines();
                    await Task.Delay(100, _stopReadTask.Token);
                }
            }
        );
    }

    public void Stop()
    {
        _stopReadTask?.Cancel();
        CloseStream();
    }
}
