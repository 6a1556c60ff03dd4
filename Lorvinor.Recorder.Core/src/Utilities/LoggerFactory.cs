/*
 * Creates ILogger wrappers around log4net loggers that are looked up by name in the repository of
 * the assembly given at construction.
 */
using System;
using System.Reflection;
using log4net;

namespace Lorvinor.Recorder.Core.Utilities
{
    /// <summary>
    /// Adapter to Log4Net.
    /// </summary>
    public class LoggerFactory : ILoggerFactory
    {
        private readonly Assembly _repositoryAssembly;

        public LoggerFactory(Assembly repositoryAssembly)
        {
            _repositoryAssembly = repositoryAssembly;
        }

        public ILogger GetLogger(String name)
        {
            // Every call builds a new wrapper, but log4net returns the same underlying logger for
            // the same repository and name.
            return new Logger(LogManager.GetLogger(_repositoryAssembly, name));
        }
    }
}
