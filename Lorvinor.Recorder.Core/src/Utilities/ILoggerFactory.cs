using System;

namespace Lorvinor.Recorder.Core.Utilities
{
    /// <summary>
    /// Factory for <code>ILogger</code> objects.
    /// </summary>
    public interface ILoggerFactory
    {
        /// <summary>
        /// Gets a Logger by name.
        /// </summary>
        ILogger GetLogger(String name);
    }
}
