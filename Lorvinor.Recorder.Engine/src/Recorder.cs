/*
 * Connects configured data sources to output sinks and runs them. The constructors turn each
 * source and sink configuration into a live object through the Source.Create and Sink.Create
 * factories. OpenAsync opens every enabled sink and subscribes it to each enabled source whose Id
 * it matches, keeping the returned handles. Only after that does it open the enabled sources, so
 * subscriptions are in place before any source is opened. DisposeAsync releases those handles
 * first, then closes and disposes the sources, and finally completes and disposes the sinks.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Engine.Sinks;
using Lorvinor.Recorder.Engine.Sources;
using Microsoft.Extensions.Logging;

namespace Lorvinor.Recorder.Engine;

public class Recorder: IAsyncDisposable 
{
    private readonly Source[] _sources;
    private readonly Sink[] _sinks;
    /// <summary>
    /// Subscription handles collected by OpenAsync; null before the first OpenAsync and again after
    /// DisposeAsync has released them.
    /// </summary>
    private List<IDisposable>? _unsubscribers;
    private readonly IProjectInformation _metaData;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<Recorder> _logger;

    /// <summary>
    /// Metadata is resolved with no directory argument, so relative metadata paths fall back to the
    /// configuration's DefaultDirectory.
    /// </summary>
    public Recorder(RecorderConfiguration configuration, IServiceProvider serviceProvider, ILogger<Recorder> logger): 
        this(configuration.Sources, configuration.Sinks, configuration.GetMetaData(), serviceProvider, logger)
    {
    }
    public Recorder(IEnumerable<SourceConfiguration> sources, IEnumerable<SinkConfiguration> sinks, IProjectInformation metaData, IServiceProvider serviceProvider, ILogger<Recorder> logger) 
    {
        // Disabled sources and sinks are created too; IsEnabled is only consulted later, in
        // OpenAsync.
        _sources = sources.Select(c => Source.Create(c, serviceProvider)).ToArray();
        _sinks = sinks.Select(c => Sink.Create(c, serviceProvider)).ToArray();

        _metaData = metaData;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task OpenAsync()
    {
        _unsubscribers = new List<IDisposable>();

        foreach (var sink in _sinks.Where(s => s.IsEnabled == true))
        {
            // A failing sink is logged and skipped. If a Subscribe call throws partway, the
            // handles added before it stay in the list and are released by DisposeAsync.
            try
            {
                sink.Open();
                _logger.LogInformation("Successfully opened sink {0}", sink);

                // A source is attached to this sink only when it is enabled and
                // IsMatchingInterface accepts its Id.
                var matchingSources = _sources.Where(source => source.IsEnabled && sink.IsMatchingInterface(source.Id)).ToArray();


                _logger.LogDebug(
                    "Subscribed to {0}",
                    string.Join(", ", matchingSources.Select(s => s.Id)));

                foreach (var unsubscriber in matchingSources.Select(source => source.Subscribe(sink)))
                {
                    _unsubscribers.Add(unsubscriber);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open sink {sink}: {ex}");
                _logger.LogError($"Failed to open sink {sink}: {ex.Message}");
            }
        }

        foreach (var source in _sources.Where(s => s.IsEnabled == true))
        {
            // Each source is opened on its own, so one failing source is logged and the rest are
            // still opened.
            try
            {
                await source.OpenAsync();
                _logger.LogInformation("Successfully opened source "+source.Id);
                              
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open source {source.Id}: {ex}");
                _logger.LogError( "Failed to open source "+source.Id+": "+ex.Message);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_unsubscribers != null)
        {
            foreach (var unsubscriber in _unsubscribers)
            {
                unsubscriber.Dispose();
            }
            // Clearing the list makes a second DisposeAsync skip the handles already released.
            _unsubscribers = null;
        }

        // Every source is closed, enabled or not. Any exception is logged and swallowed so the
        // remaining sources and the sinks still get shut down.
        foreach (var source in _sources)
        {
            try
            {
                await source.CloseAsync();
                if (source is IAsyncDisposable disposableAsync)
                    await disposableAsync.DisposeAsync();
                else if (source is IDisposable disposable)
                    disposable.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to close source {0}", source.Id);
            }
        }

        foreach (var disposable in _sources.OfType<IDisposable>())
        {
            disposable.Dispose();
        }

        // Sinks are finished last, after every source has been closed; each gets OnCompleted
        // before it is disposed.
        foreach (var sink in _sinks)
        {
            sink.OnCompleted();

            if (sink is IAsyncDisposable disposableAsync)
                await disposableAsync.DisposeAsync();
            else if (sink is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
