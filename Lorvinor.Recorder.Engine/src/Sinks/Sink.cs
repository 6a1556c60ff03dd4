/*
 * Sink is the base for observers of LoggerEvent: OnNext applies the configuration's filter
 * predicate and passes each FrameEvent, MetaEvent or BusloadEvent to the matching abstract
 * WriteEvent overload that a derived sink implements. The static Create factory picks the concrete
 * sink from the configuration's runtime type. Open and OnCompleted are empty virtual hooks that
 * derived sinks can override to acquire and release their resources, and OnError ignores errors.
 * Sink<T> narrows Configuration to the concrete configuration type.
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Engine.Sinks;

/// <summary>
/// Base observer that routes each event type to its own WriteEvent overload.
/// </summary>
public abstract class Sink : IObserver<LoggerEvent>
{
    private readonly SinkConfiguration _configuration;

    private readonly IServiceProvider _serviceProvider;

    protected Sink(SinkConfiguration configuration, IServiceProvider serviceProvider)
    {
        _configuration = configuration;
        _serviceProvider = serviceProvider;
    }

    public SinkConfiguration Configuration => _configuration;

    protected IServiceProvider ServiceProvider => _serviceProvider;

    /// <summary>
    /// Read from the configuration on every access, so a change to the configuration's flag shows
    /// up here at once.
    /// </summary>
    public bool IsEnabled => Configuration.IsEnabled;

    /// <summary>
    /// Maps each configuration type to its sink. Unknown types throw NotSupportedException.
    /// </summary>
    public static Sink Create(SinkConfiguration configuration, IServiceProvider serviceProvider)
    {
        switch (configuration)
        {
            case ConsoleSinkConfiguration consoleSinkConfiguration:
                return new ConsoleSink(consoleSinkConfiguration, serviceProvider);
            case RollingFileSinkConfiguration rollingFileSinkConfiguration:
                return new RollingFileSink(rollingFileSinkConfiguration, serviceProvider);
            case DatabaseSinkConfiguration databaseSinkConfiguration:
                return new DatabaseSink(databaseSinkConfiguration, serviceProvider);
            case SyslogSinkConfiguration syslogSinkConfiguration:
                return new SyslogSink(syslogSinkConfiguration, serviceProvider);
            case PipeSinkConfiguration pipeSinkConfiguration:
                return new PipeSink(pipeSinkConfiguration, serviceProvider);
        }

        // A null configuration matches no case and reaches this line, where GetType throws
        // NullReferenceException instead.
        throw new NotSupportedException(configuration.GetType().Name + " not supported");
    }

    /// <summary>
    /// Empty by default, so a sink that needs no setup works without overriding it.
    /// </summary>
    public virtual void Open() { }

    /// <inheritdoc />
    public virtual void OnNext(LoggerEvent value)
    {
        // Events that fail the filter, or that are of any other LoggerEvent type, are dropped
        // without being written.
        if (_configuration.FilterPredicate == null || _configuration.FilterPredicate.Invoke(value))
        {
            // The first case that matches the runtime type wins, so an instance of a FrameEvent
            // subtype goes to the frame overload.
            switch (value) {
                case FrameEvent frameReceivedEvent:
                    WriteEvent(frameReceivedEvent);
                    break;
                case MetaEvent metaEvent:
                    WriteEvent(metaEvent);
                    break;
                case BusloadEvent busloadEvent:
                    WriteEvent(busloadEvent);
                    break;
            }
        }
    }

    protected abstract void WriteEvent(FrameEvent frameReceivedEvent);

    protected abstract void WriteEvent(MetaEvent metaEvent);

    protected abstract void WriteEvent(BusloadEvent busloadEvent);

    /// <inheritdoc />
    public void OnError(Exception error) {}

    /// <inheritdoc />
    public virtual void OnCompleted() {}

    /// <summary>
    /// Delegates to the configuration, so interface selection is decided there and not by the sink.
    /// </summary>
    public bool IsMatchingInterface(string id)
    {
        return _configuration.IsMatchingInterface(id);
    }
}

/// <summary>
/// Typed variant that exposes the concrete configuration without casts in derived sinks.
/// </summary>
public abstract class Sink<T> : Sink where T : SinkConfiguration
{
    protected Sink(T configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
    }

    /// <summary>
    /// The cast cannot fail, because the only constructor takes a T and hands it to the readonly
    /// base field.
    /// </summary>
    public new T Configuration => (T)base.Configuration;
}
