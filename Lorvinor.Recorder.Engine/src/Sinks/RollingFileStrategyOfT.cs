/*
 * Gives rolling file strategies a strongly typed view of their configuration by casting the
 * configuration stored in the base class back to T.
 */
using Lorvinor.Recorder.Core.Events;

namespace Lorvinor.Recorder.Engine.Sinks;

public abstract class RollingFileStrategy<T> : RollingFileStrategy where T : RollingFileStrategyConfiguration
{
    protected RollingFileStrategy(T configuration, IServiceProvider serviceProvider) : base(configuration,
        serviceProvider)
    {
    }

    public new T Configuration => (T)base.Configuration;
}
