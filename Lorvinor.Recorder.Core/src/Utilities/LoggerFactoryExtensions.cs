using System;

namespace Lorvinor.Recorder.Core.Utilities
{
    /// <summary>
    /// Extensions for <code>ILoggerFactory</code>.
    /// </summary>
    public static class LoggerFactoryExtensions
    {
        /// <summary>
        /// Provides a shorthand way for getting a logger using a Type rather
        /// than FullName.
        /// </summary>
        /// <param name="factory">the logger factory</param>
        /// <param name="type">the type of the logger</param>
        /// <returns>a new logger with given type</returns>
        public static ILogger GetLogger(this ILoggerFactory factory, Type type)
        {
            if (factory == null)
                return null;
            return factory.GetLogger(type.FullName);
        }
    }
}
