/*
 * Base for event sources: it holds the configuration and keeps a list of observers, pushing every
 * LoggerEvent to each of them in subscription order. Create maps a configuration type to its
 * concrete source. OpenAsync and CloseAsync publish Open and Close meta events, and derived
 * sources call OnFrameReceived in between. Overrides call the base methods so that Open is sent
 * first and Close last.
 */
using Lorvinor.Recorder.Core.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Lorvinor.Recorder.Engine.Sources;

public abstract class SourceConfiguration
{
    /// <summary>
    /// Id is stamped on every event this source emits.
    /// </summary>
    public string Id { get; set; } = "";

    [DefaultValue(true)]
    public bool IsEnabled { get; set; } = true;
}

public abstract class Source : IObservable<LoggerEvent>
{
    private readonly SourceConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;
    private readonly List<IObserver<LoggerEvent>> _observers = new();

    protected Source(SourceConfiguration configuration, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _serviceProvider = serviceProvider;
    }

    public SourceConfiguration Configuration => _configuration;

    protected IServiceProvider ServiceProvider => _serviceProvider;

    public bool IsEnabled => Configuration.IsEnabled;

    public string Id => Configuration.Id;

    /// <summary>
    /// An unknown configuration type throws NotSupportedException naming the type. A null
    /// configuration falls to the discard arm, where GetType throws NullReferenceException.
    /// </summary>
    public static Source Create(SourceConfiguration configuration, IServiceProvider serviceProvider)
    {
        return configuration switch
        {
            KnxSourceConfiguration knxSourceConfiguration => new KnxSource(knxSourceConfiguration, serviceProvider),
            RandomSourceConfiguration randomSourceConfiguration => new RandomSource(randomSourceConfiguration, serviceProvider),
            _ => throw new NotSupportedException(configuration.GetType().Name + " not supported"),
        };
    }

    public IDisposable Subscribe(IObserver<LoggerEvent> observer)
    {
        _observers.Add(observer);
        // Disposing the returned object removes this observer. Subscribing the same observer twice
        // delivers each event twice, and each dispose removes one entry.
        return new Unsubscriber(_observers, observer);
    }

    private class Unsubscriber : IDisposable
    {
        private readonly IList<IObserver<LoggerEvent>> _observers;
        private readonly IObserver<LoggerEvent> _observer;

        public Unsubscriber(IList<IObserver<LoggerEvent>> observers, IObserver<LoggerEvent> observer)
        {
            _observers = observers;
            _observer = observer;
        }

        public void Dispose()
        {
            _observers.Remove(_observer);
        }
    }

    public virtual Task OpenAsync()
    {
        OnNext(new MetaEvent(PreciseTime.UtcNow, Configuration.Id, MetaEventType.RecordingStarted));
        return Task.CompletedTask;
    }

    public virtual Task CloseAsync()
    {
        OnNext(new MetaEvent(PreciseTime.UtcNow, Configuration.Id, MetaEventType.RecordingStopped));
        return Task.CompletedTask;
    }

    protected void OnFrameReceived(byte[] data)
    {
        OnNext(new FrameEvent(PreciseTime.UtcNow, Configuration.Id, data));
    }

    /// <summary>
    /// Events reach observers synchronously on the caller's thread, so a slow observer holds up the
    /// source.
    /// </summary>
    protected void OnNext(LoggerEvent value)
    {
        value.ServiceProvider ??= _serviceProvider;
        foreach (var observer in _observers.ToArray()) // a copy: observers may unsubscribe while a timer or bus thread delivers
        {
            observer.OnNext(value);
        }
    }
}

public abstract class Source<T> : Source where T : SourceConfiguration
{
    protected Source(T configuration, IServiceProvider serviceProvider)
        : base(configuration, serviceProvider)
    {
    }

    /// <summary>
    /// The cast always succeeds because the constructor accepts only T.
    /// </summary>
    public new T Configuration => (T)base.Configuration;
}
