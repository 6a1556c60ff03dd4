/*
 * Application object that sets up logging, shared services and startup state before the main
 * window opens. OnStartup hooks crash logging and assembly lookup, applies command-line options,
 * initialises licensing from the first usable licence file, and loads plugins in the background.
 * OnExit saves settings and releases the plugin manager. The PluginManager property raises
 * PropertyChanged, so bindings see the plugin manager once its background load finishes.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using CommandLine;
using Lorvinor.Recorder.Core;
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine.MetaData;
using Lorvinor.Recorder.RecorderUI.Model;
using Lorvinor.Recorder.RecorderUI.Properties;
using log4net;
using log4net.Config;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lorvinor.Recorder.RecorderUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : INotifyPropertyChanged
    {
        private static readonly ILog _log;
        private readonly ServiceProviderImpl _serviceProvider;
        private PluginManager _pluginManager;
        private Options _options;

        static App()
        {
            // Reads log4net settings from the application configuration once, before any instance
            // logs.
            XmlConfigurator.Configure();
            _log = LogManager.GetLogger(typeof(App));
        }

        public App()
        {
            // Services registered here exist before OnStartup runs; the parsed options are added
            // later.
            _serviceProvider = new ServiceProviderImpl(new ServiceCollection().AddLogging(b => b.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true })).BuildServiceProvider());
            _serviceProvider.RegisterService<IGroupValueFormatter>(Task.Run(() => GroupValueFormatter.GetAsync()).GetAwaiter().GetResult());
            _serviceProvider.RegisterService<IPropertyInformation>(Task.Run(() => PropertyInformation.GetAsync()).GetAwaiter().GetResult());
        }

        public PluginManager PluginManager
        {
            get { return _pluginManager; }
            // Replacing the manager disposes the previous one, so the setter owns whatever
            // instance it holds.
            private set
            {
                if (_pluginManager != null)
                {
                    _pluginManager.Dispose();
                }
                _pluginManager = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(PluginManager)));
                }
            }
        }

        public IServiceProvider ServiceProvider
        {
            get { return _serviceProvider; }
        }

        public Options Options
        {
            get { return _options; }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;

            // Parse command line arguments
            Parser.Default.ParseArguments<AnalyzeOptions, object>(e.Args)
                .WithParsed(o =>
                {
                    // Only the analyze verb produces an Options instance. Any other parse result
                    // leaves _options null, so the Options property returns null and no options
                    // service is registered.
                    _options = o as Options;
                });
            if (_options != null)
            {
                _serviceProvider.RegisterService(_options);
                if (!String.IsNullOrEmpty(_options.Language))
                {
                    var culture = new System.Globalization.CultureInfo(_options.Language);
                    Thread.CurrentThread.CurrentUICulture = culture;
                    // Also setting the default covers threads created later that set no UI culture
                    // of their own, such as thread-pool work. A culture name .NET does not know
                    // throws CultureNotFoundException here.
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
                }
            }

            // Look for a valid license file
            var dir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Files are tried in the order Directory.GetFiles returns them, and the first one
            // Licensing.InitFromFile accepts ends the search; with no .lic files, InitFromFile is
            // never called.
            foreach (var licFile in Directory.GetFiles(dir, "*.lic"))
            {
                if (Licensing.InitFromFile(licFile))
                {
                    break;
                }
            }

            var pluginManager = new PluginManager();
            var pluginDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            if (Directory.Exists(pluginDir))
            {
                // Manifests load off the UI thread. The continuation runs on the startup
                // synchronisation context; a failed load is logged, its manager disposed, and
                // PluginManager stays null. A missing Plugins folder instead assigns the empty
                // manager at once.
                Task.Run(() => { pluginManager.LoadAllManifests(pluginDir, PluginType.UIPlugin | PluginType.AnalysisPlugin); })
                    .ContinueWith(t =>
                        {
                            if (t.IsFaulted)
                            {
                                _log.Error("Error loading plugins", t.Exception);
                                pluginManager.Dispose();
                                return;
                            }
                            PluginManager = pluginManager;
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                PluginManager = pluginManager;
            }
        }

        /// <summary>
        /// Fallback for assemblies the runtime cannot find: it looks only for a file named after
        /// the simple assembly name in the executable's folder, ignoring version, and otherwise
        /// returns null so the load fails.
        /// </summary>
        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var an = new AssemblyName(args.Name);
            var asmPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), an.Name + ".dll");
            if (File.Exists(asmPath))
            {
                return Assembly.LoadFrom(asmPath);
            }
            return null;
        }

        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception; in that case null is passed and only the
            // message is logged.
            _log.Fatal("Unhandled exception", e.ExceptionObject as Exception);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            _log.Fatal("Unhandled exception", e.Exception);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Make sure the settings are properly saved
            Settings.Default.Save();

            // The manager may still be null if the background plugin load has not finished or has
            // failed.
            if (_pluginManager != null)
            {
                _pluginManager.Dispose();
                _pluginManager = null;
            }

            base.OnExit(e);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
