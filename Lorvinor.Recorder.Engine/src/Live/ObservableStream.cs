/*
 * Base for live sources that turn a stream of recorded text into LoggerEvent notifications. A
 * subclass supplies CreateStream and decides when to call OpenStream, ReadLines and CloseStream.
 * OpenStream builds the stream, a RecorderTextReader over it and a Tail over the reader.
 * CloseStream disposes these in reverse order. Each ReadLines call pushes every event the tail
 * returns to all observers in subscription order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorvinor.Recorder.Core.Events;
using Lorvinor.Recorder.Core.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lorvinor.Recorder.Engine.Live;

public abstract class ObservableStream : IObservable<LoggerEvent>, IDisposable
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ObservableStream> _logger;
    private Stream _stream;
    private RecorderTextReader _reader;
    private RecorderTextReader.Tail _tail;

    protected ObservableStream(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = serviceProvider.GetService<ILogger<ObservableStream>>() ?? new NullLogger<ObservableStream>();
    }

    public virtual void Dispose()
    {
        CloseStream();
    }

    protected abstract Stream CreateStream();

    protected void OpenStream()
    {
        // Does nothing while a stream is open, so repeated calls keep the existing reader and
        // tail.
        if (_stream == null)
        {
            _stream = CreateStream();
            _reader = new RecorderTextReader(_stream, _serviceProvider);
            _tail = new RecorderTextReader.Tail(_reader);
        }
    }

    /// <summary>
    /// Disposes the tail, then the reader, then the stream, nulling each, so a second call or a
    /// call before OpenStream does nothing.
    /// </summary>
    protected void CloseStream()
    {
        if (_tail != null)
        {
            _tail.Dispose();
            _tail = null;
        }

        if (_reader != null)
        {
            _reader.Dispose();
            _reader = null;
        }

        if (_stream != null)
        {
            _stream.Dispose();
            _stream = null;
        }
    }

    /// <summary>
    /// Needs an open stream, since _tail is null before OpenStream and after CloseStream.
    /// </summary>
    protected void ReadLines()
    {
        foreach (var line in _tail.Read())
        {
            _logger.LogDebug("Pipe < {0}", line.ToString());
            OnNext(line);
        }
    }

    #region observable pattern

    /// <summary>
    /// Subscribers only receive OnNext calls from this class.
    /// </summary>
    private readonly List<IObserver<LoggerEvent>> _observers = new();

    private void OnNext(LoggerEvent value)
    {
        foreach (var observer in _observers.ToArray()) // a copy: an observer may unsubscribe or subscribe another while it is called
        {
            observer.OnNext(value);
        }
    }

    /// <summary>
    /// Adding the same observer twice makes it receive each event twice; each returned handle
    /// removes one entry.
    /// </summary>
    public IDisposable Subscribe(IObserver<LoggerEvent> observer)
    {
        _observers.Add(observer);
        return new Unsubscriber(_observers, observer);
    }

    private class Unsubscriber : IDisposable
    {
        private readonly IList<IObserver<LoggerEvent>> _observers;
        private readonly IObserver<LoggerEvent> _observer;

        public Unsubscriber(
            IList<IObserver<LoggerEvent>> observers,
            IObserver<LoggerEvent> observer)
        {
            _observers = observers;
            _observer = observer;
        }

        /// <summary>
        /// Removes the first matching entry; disposing again after it is gone does nothing.
        /// </summary>
        public void Dispose() => _observers.Remove(_observer);
    }

    #endregion
}
