/*
 * Entry point for a recorder that can register or remove itself as a Windows service, run
 * interactively in a console, or run under the service control manager. Main picks a writable log
 * directory and publishes it through the RECORDERLOGBASE environment variable, configures log4net,
 * and builds a service provider that holds logging, formatter and property-information services,
 * then hands off to Run. Run parses the arguments and finds a config file. It then either
 * delegates to ServiceInstallHelper, or loads the configuration, checks licensing and starts
 * Engine.Recorder directly or through RecorderService. The static fields _log, _serviceProvider,
 * _recorder and _demoTimer are shared by these paths, and ReportError sends failures to log4net
 * and to the console or the event log.
 */
using Lorvinor.Recorder.Core.MetaData;
using Lorvinor.Recorder.Core.Utilities;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.MetaData;
using log4net;
using log4net.Config;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Lorvinor.Recorder.RecorderConsoleApp
{
    internal sealed class Program
    {
        /// <summary>
        /// Account used for install and uninstall; Run copies it into a local that no command-line
        /// option changes.
        /// </summary>
        static ServiceAccount _serviceAccount = ServiceAccount.LocalService;
        /// <summary>
        /// Run passes this name, not the -s value, to RecorderService, and ReportError uses it as
        /// the event log source.
        /// </summary>
        static string DefaultServiceName = "Recorder";
        /// <summary>
        /// Stays null if log setup throws, which is why ReportError uses a null-conditional call.
        /// </summary>
        static ILog _log;
        /// <summary>
        /// Filled in Main before Run starts; Run adds IProjectInformation once the configuration is
        /// loaded, before the recorder is built.
        /// </summary>
        static ServiceProviderImpl _serviceProvider;

        /// <summary>
        /// Exit codes: 0 on success, 1 on a usage error, 2 if Run throws, 3 when demo mode is asked
        /// to run as a service.
        /// </summary>
        static int Main(string[] args)
        {
            // Initialize
            try
            {
                // The version banner is printed only when a console user is present, not under the
                // service control manager.
                if(Environment.UserInteractive)
                {
                    Console.WriteLine("Recorder v{0}", Assembly.GetExecutingAssembly().GetName().Version);
                }

                // Initialize log directory
                if(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RECORDERLOGBASE")))
                {
                    // Default to ProgramData for builtin service accounts, otherwise to the local AppData of the user
                    string logBase = Path.Combine(
                        Environment.GetFolderPath(
                            OperatingSystem.IsWindows() && IsRunningAsBuiltinServiceAccount() ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData),
                        "Example Vendor", "Recorder", "Log");
                    // A randomly named probe file tests whether logBase is writable; the finally
                    // block removes it whether or not the write succeeded.
                    string check = Path.Combine(logBase, Guid.NewGuid().ToString("N"));
                    try
                    {
                        Directory.CreateDirectory(logBase);
                        File.WriteAllText(check, "");
                    }
                    catch(Exception e)
                    {
                        // A failed probe is only reported; the variable below is still set to the
                        // same directory.
                        ReportError("InitializeLogging", e);
                    }
                    finally
                    {
                        if(File.Exists(check))
                        {
                            File.Delete(check);
                        }
                    }
                    // Set in the process environment before XmlConfigurator.Configure runs, so the
                    // value is present when log4net reads its configuration.
                    Environment.SetEnvironmentVariable("RECORDERLOGBASE", logBase);
                }

                // Configure log4net
                XmlConfigurator.Configure();

                // Initialize log
                _log = LogManager.GetLogger(typeof(Program));
            }
            catch(Exception e)
            {
                // A logging setup failure does not stop startup; _log may then remain null.
                ReportError("InitLog", e);
            }
            // ExternalConfigurationSetup makes the Microsoft logging bridge reuse the log4net
            // configuration already applied above instead of loading its own.
            _serviceProvider = new ServiceProviderImpl(new ServiceCollection().AddLogging(b => b.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true })).BuildServiceProvider());
            // Main is synchronous, so these async factories are blocked on directly.
            _serviceProvider.RegisterService<IGroupValueFormatter>(GroupValueFormatter.GetAsync().GetAwaiter().GetResult());
            _serviceProvider.RegisterService<IPropertyInformation>(PropertyInformation.GetAsync().GetAwaiter().GetResult());

            // Go
            try
            {
                // Blocking here lets any exception from Run reach the catch below, which turns it
                // into exit code 2.
                return Run(args).GetAwaiter().GetResult();
            }
            catch(Exception e)
            {
                ReportError("Run", e);
                return 2;
            }
        }

        /// <summary>
        /// Logs through log4net when available, then writes the full exception to stderr in
        /// interactive mode, or only the innermost exception's message to the Windows event log
        /// otherwise. Event log failures are swallowed, so reporting an error never throws.
        /// </summary>
        static void ReportError(string location, Exception e)
        {
            _log?.Error(location, e);

            // Log to the EventLog if the Service.
            if(Environment.UserInteractive)
            {
                Console.Error.WriteLine($"{location}: {e}");
            }
            else
            {
                try
                {
                    EventLog.WriteEntry(DefaultServiceName, location + ": " + e.GetBaseException().Message, EventLogEntryType.Error);
                }
                catch
                {
                }
            }
        }

        static async Task<int> Run(string[] args)
        {
            // Parse Arguments
            Boolean install = false;
            Boolean uninstall = false;
            ServiceAccount serviceAccount = _serviceAccount;
            String serviceName = DefaultServiceName;
            Boolean norestartasadmin = false;
            String configFile = null;

            for(int i = 0; i < args.Length; i++)
            {
                // Options start with - or / and are matched on the first letter after the prefix,
                // so -install, /i and -inst all set install.
                if(args[i].StartsWith("-") || args[i].StartsWith("/"))
                {
                    if(args[i].Substring(1).StartsWith("i"))
                    {
                        install = true;
                    }
                    else if(args[i].Substring(1).StartsWith("u"))
                    {
                        uninstall = true;
                    }
                    else if(args[i].Substring(1).StartsWith("s") && i < args.Length - 1)
                    {
                        serviceName = args[++i];
                    }
                    else if(args[i].Substring(1) == "norestartasadmin")
                    {
                        norestartasadmin = true;
                    }
                }
                else
                {
                    // Any non-option argument is the config file, and the last one wins. A
                    // relative path is made absolute against the current directory.
                    configFile = args[i];
                    if(!Path.IsPathRooted(configFile))
                    {
                        configFile = Path.GetFullPath(configFile);
                    }
                }
            }

            // Find config file
            if(configFile == null)
            {
                // Without an explicit file, the most recently written .json file in the current
                // directory is used.
                string[] files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.json");
                if(files.Length > 0)
                {
                    configFile = files.OrderByDescending(File.GetLastWriteTimeUtc).First();
                }
            }

            // Install/Uninstall service
            if(install|| uninstall)
            {
                // Without admin rights, the program relaunches itself elevated, waits for that
                // process, and then returns 0. The -norestartasadmin flag added to the relaunch
                // stops it from relaunching again.
                if(!IsRunningAsAdmin() && !norestartasadmin)
                {
                    RestartAsAdmin(args);
                }
                else
                {
                    // Uninstall runs before install, so passing both options re-registers the
                    // service.
                    if(uninstall)
                    {
                        ServiceInstallHelper.UninstallService(serviceAccount, serviceName);
                    }
                    if(install)
                    {
                        // A config file is required because it becomes part of the service's
                        // command line.
                        if(configFile == null)
                        {
                            Console.WriteLine("Usage: {0} -install <config file>", Assembly.GetEntryAssembly().GetName().Name);
                            return 1;
                        }
                        ServiceInstallHelper.InstallService(serviceAccount, configFile, serviceName);
                    }
                }
            }
            else
            {
                // Run as console application or service
                if(configFile == null)
                {
                    Console.WriteLine("Usage: {0} <config file>", Assembly.GetEntryAssembly().GetName().Name);
                    return 1;
                }
                _log.InfoFormat("Using configuration file {0}.", configFile);

                // load a licence file
                foreach(var licFile in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "*.lic"))
                {
                    if(Licensing.InitFromFile(licFile))
                    {
                        break;
                    }
                }

                // Without the RECORDER-RUN component the recorder runs in demo mode, which prints
                // the machine ID and sets a time limit.
                if(!Licensing.IsComponentLicenced("RECORDER-RUN"))
                {
                    Console.WriteLine("Machine ID: {0}", Licensing.MachineIds.First());
                    Console.WriteLine("Running in Demo Mode; terminating after 30 minutes");
                    // A one-shot timer fires after 30 minutes, and the static field keeps it
                    // referenced. Its callback disposes the recorder through the Ctrl+C handler
                    // before exiting the process.
                    _demoTimer = new Timer(state =>
                    {
                        Console.WriteLine("Terminating Demo Mode");
                        ConsoleCancelKeyPress(null, null);
                        Environment.Exit(0);
                    }, null, TimeSpan.FromMinutes(30), Timeout.InfiniteTimeSpan);
                }

                RecorderConfiguration config = await RecorderConfiguration.LoadAsync(configFile);
                // Project metadata is built with the config file's directory as its base and
                // registered before the recorder, which is constructed with it.
                _serviceProvider.RegisterService<IProjectInformation>(config.GetMetaData(Path.GetDirectoryName(configFile)));
                if(Environment.UserInteractive)
                {
                    // Console Application
                    await using(_recorder = new Engine.Recorder(config.Sources, config.Sinks, _serviceProvider.GetService<IProjectInformation>(), _serviceProvider, _serviceProvider.GetService<ILogger<Engine.Recorder>>()))
                    {
                        await _recorder.OpenAsync();
                        // The handler leaves Cancel unset, so after it disposes the recorder,
                        // Ctrl+C still ends the process.
                        Console.CancelKeyPress += new ConsoleCancelEventHandler(ConsoleCancelKeyPress);
                        // Keys whose KeyChar is 0, such as function keys, keep waiting; any key
                        // that yields a character ends the session.
                        while(Console.ReadKey().KeyChar == 0)
                            continue;
                    }
                }
                else
                {
                    // Running as a service is refused in demo mode.
                    if(Licensing.IsComponentLicenced("RECORDER-RUN"))
                    {
                        // Run as Service
                        ServiceBase.Run(new RecorderService(config, DefaultServiceName, _serviceProvider));
                    }
                    else
                    {
                        ReportError("Run", new Exception("Demo mode does not support running as a Service"));
                        return 3;
                    }
                }
            }
            return 0;
        }

        static Engine.Recorder _recorder;

        /// <summary>
        /// Called from the Ctrl+C event and, with null arguments, from the demo timer. It disposes
        /// synchronously and logs any failure. Setting _recorder to null makes a later call skip
        /// the dispose.
        /// </summary>
        static void ConsoleCancelKeyPress(object sender, ConsoleCancelEventArgs args)
        {
            _log.InfoFormat("{0} stopping...", DefaultServiceName);
            try
            {
                _recorder?.DisposeAsync().AsTask().Wait();
            }
            catch(Exception e)
            {
                _log.Error(e);
            }
            _recorder = null;
            _log.InfoFormat("{0} stopped.", DefaultServiceName);
        }

        private static Timer _demoTimer = null;

        /// <summary>
        /// The runas verb with UseShellExecute asks for an elevated launch. Arguments with spaces
        /// are wrapped in quotes with inner quotes doubled, so C:\My Config.json becomes "C:\My
        /// Config.json". This process waits for the elevated one to finish.
        /// </summary>
        private static void RestartAsAdmin(string[] args)
        {
            var startInfo = new ProcessStartInfo()
            {
                FileName = Assembly.GetEntryAssembly().Location,
                Verb = "runas",
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory,
            };
            List<string> arguments = new List<string>();
            foreach(string arg in args.Concat(new[] { "-norestartasadmin" }))
            {
                if(arg.Contains(' '))
                {
                    arguments.Add("\"" + arg.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    arguments.Add(arg);
                }
            }
            startInfo.Arguments = String.Join(" ", arguments);
            var process = Process.Start(startInfo);
            process.WaitForExit();
        }

        /// <summary>
        /// True for the LocalSystem, LocalService and NetworkService accounts; Main uses this to
        /// choose the shared application-data folder for logs.
        /// </summary>
        private static bool IsRunningAsBuiltinServiceAccount()
        {
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            if(current != null && current.User != null && (current.User.IsWellKnown(WellKnownSidType.LocalSystemSid) || current.User.IsWellKnown(WellKnownSidType.LocalServiceSid) || current.User.IsWellKnown(WellKnownSidType.NetworkServiceSid)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks membership in the built-in Administrators role of the current Windows identity.
        /// </summary>
        private static bool IsRunningAsAdmin()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator));
        }

    }
}
