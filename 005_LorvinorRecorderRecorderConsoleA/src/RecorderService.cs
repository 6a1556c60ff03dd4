using Autofac;
using Lorvinor.Recorder.Engine;
using log4net;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Lorvinor.Recorder.RecorderConsoleApp
{
    internal sealed class RecorderService : ServiceBase
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(RecorderService));

        private readonly RecorderConfiguration _config;
        private readonly IContainer _container;
        private Engine.Recorder _recorder;
        private readonly string _defaultDirectory;

        public RecorderService(RecorderConfiguration config, string defaultDirectory, string serviceName, IContainer container)
        {
            ServiceName = serviceName;
            _config = config;
            _defaultDirectory = defaultDirectory;
            _container = container;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _recorder = new Engine.Recorder(_config.Sources, _config.Sinks, _config.GetMetaData(_defaultDirectory), _container);
                _recorder.Open();
            }
            catch(Exception e)
            {
                ReportError("OnStart", e);
            }
        }

        protected override void OnStop()
        {
            try
            {
                _recorder.Dispose();
            }
            catch(Exception e)
            {
                ReportError("OnStop", e);
            }
        }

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
