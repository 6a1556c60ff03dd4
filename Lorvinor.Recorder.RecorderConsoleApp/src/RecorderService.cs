/*
 * Service host used when the program runs under the service control manager. OnStart builds an
 * Engine.Recorder from the stored configuration and container and opens it synchronously, and
 * OnStop disposes it. Errors go to log4net and to the event log under the service's own name.
 */
using Lorvinor.Recorder.Engine;
using log4net;
using Lorvinor.Recorder.Core.MetaData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Lorvinor.Recorder.RecorderConsoleApp
{
    internal sealed class RecorderService : ServiceBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RecorderService));

        private readonly RecorderConfiguration _config;
        private readonly IServiceProvider _container;
        private Engine.Recorder _recorder;

        public RecorderService(RecorderConfiguration config, string serviceName, IServiceProvider container)
        {
            ServiceName = serviceName;
            _config = config;
            _container = container;
        }

        /// <summary>
        /// The exception is rethrown after reporting, so the service control manager sees the start
        /// as failed.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                _recorder = new Engine.Recorder(_config.Sources, _config.Sinks, _container.GetService<IProjectInformation>(), _container, _container.GetService<ILogger<Engine.Recorder>>());
                _recorder.OpenAsync().GetAwaiter().GetResult();
            }
            catch(Exception e)
            {
                ReportError("OnStart", e);
                throw;
            }
        }

        /// <summary>
        /// Dispose errors are reported but swallowed, so the stop still completes.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                _recorder.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch(Exception e)
            {
                ReportError("OnStop", e);
            }
        }

        /// <summary>
        /// Unlike Program.ReportError, this writes only the exception to log4net and uses
        /// ServiceName as the event log source.
        /// </summary>
        private void ReportError(string location, Exception e)
        {
            _log?.Error(e);

            // Log to the EventLog if the Service.
            if(Environment.UserInteractive)
            {
                Console.Error.WriteLine(e);
            }
            else
            {
                try
                {
                    EventLog.WriteEntry(ServiceName, location + ": " + e.GetBaseException().Message, EventLogEntryType.Error);
                }
                catch
                {
                }
            }
        }
    }
}
