/*
 * Registers and removes the Windows service using System.Configuration.Install installers.
 * GetInstaller builds these with a command line made of the quoted executable path plus the config
 * path. InstallService runs the installer and stores the resulting install state in the service's
 * registry key, so UninstallService can hand the same state back to Uninstall. After installing,
 * it grants the service account rights on the executable's folder, on the rolling-file sink
 * folders and on the log4net appender folders. Environment variables in those paths are expanded
 * with values taken from the service account's registry hive before the installing process's own
 * environment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Lorvinor.Recorder.Engine;
using Lorvinor.Recorder.Engine.Sinks;
using log4net;
using log4net.Core;
using log4net.Layout;
using log4net.Layout.Pattern;
using Microsoft.Win32;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Lorvinor.Recorder.RecorderConsoleApp
{
    internal sealed class ServiceInstallHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ServiceInstallHelper));

        public static void InstallService(ServiceAccount serviceAccount, string configFile, string serviceName)
        {
            string parameters = configFile;
            // Paths containing spaces are quoted unless they already start with a quote; for
            // example, C:\My Data\rec.json becomes "C:\My Data\rec.json".
            if(configFile != null && configFile.Contains(' ') && !configFile.StartsWith("\""))
            {
                parameters = "\"" + configFile + "\"";
            }

            Installer installer = GetInstaller(serviceAccount, serviceName, parameters);

            // Now install it
            Hashtable savedData = new Hashtable();
            // The installers fill savedData with the state they need to undo the installation
            // later.
            installer.Install(savedData);

            // Remember the installState for uninstalling
            using(RegistryKey systemKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true))
            using(MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, savedData);
                systemKey.SetValue("InstallState", ms.ToArray());
            }
            _log.InfoFormat(string.Format("Installed service config={0}, account={1}", configFile, serviceAccount));

            // Make sure the service user has write permissions to the install dir, so that it can create a sink directory when logging data
            EnsureDirectorySecurity(serviceAccount, configFile);
        }

        /// <summary>
        /// Rebuilds the same installers without parameters and feeds them the state saved at
        /// install time.
        /// </summary>
        public static void UninstallService(ServiceAccount serviceAccount, string serviceName)
        {
            Installer installer = GetInstaller(serviceAccount, serviceName, null);
            Hashtable savedData = null;
            using(RegistryKey systemKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName, true))
            {
                // A missing service key means nothing is registered, so the method returns without
                // touching the installer.
                if(systemKey == null)
                {
                    // Already uninstalled
                    return;
                }

                // we stored the InstallState, so use it
                object data = systemKey.GetValue("InstallState");
                // Without a stored InstallState value, Uninstall receives null.
                if(data != null)
                {
                    using(MemoryStream ms = new MemoryStream((byte[])data))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        savedData = (Hashtable)bf.Deserialize(ms);
                    }
                }
            }

            installer.Uninstall(savedData);
            _log.InfoFormat("Uninstalled service");
        }

        /// <summary>
        /// Grants the service account read and execute on the executable's folder, full control on
        /// each rolling-file sink base folder, and write on each log4net file appender folder.
        /// Missing folders are created first.
        /// </summary>
        private static void EnsureDirectorySecurity(ServiceAccount serviceAccount, string configFile)
        {
            // Determine identity to grant access to
            SecurityIdentifier identity = null;
            // This name is used only in the console message about granted permissions.
            string identityString = serviceAccount.ToString();
            switch(serviceAccount)
            {
                case ServiceAccount.LocalService:
                    identity = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                    break;
                case ServiceAccount.NetworkService:
                    identity = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                    break;
                case ServiceAccount.LocalSystem:
                    identity = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    break;
                default:
                    // Any other account type throws here, before the try block, so the exception
                    // reaches InstallService.
                    throw new ArgumentOutOfRangeException();
            }

            // Determine directories to set permissions for
            try
            {
                // Lookups ignore case, matching how Windows treats environment variable names.
                var userEnvironment = GetUserEnvironment(serviceAccount)
                    .ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);

                EnsureDirectorySecurity(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), identity, identityString, FileSystemRights.ReadAndExecute);
                foreach(RollingFileSinkConfiguration fileSink in RecorderConfiguration.LoadAsync(configFile).GetAwaiter().GetResult().Sinks.OfType<RollingFileSinkConfiguration>())
                {
                    if(fileSink.BaseDir != null)
                    {
                        // %NAME% tokens resolve first from the account's environment, then from
                        // this process, else to an empty string. For LocalService,
                        // %LOCALAPPDATA%\Rec becomes the profile under
                        // ServiceProfiles\LocalService\AppData\Local\Rec.
                        string outputDir = Regex.Replace(fileSink.BaseDir, "%(?<v>[^%]+)%", m =>
                        {
                            string v = m.Groups["v"].Value;
                            return userEnvironment.TryGetValue(v, out string value) ? value : (Environment.GetEnvironmentVariable(v) ?? "");
                        });
                        if(!Directory.Exists(outputDir))
                        {
                            Directory.CreateDirectory(outputDir);
                        }
                        EnsureDirectorySecurity(outputDir, identity, identityString, FileSystemRights.FullControl);
                    }
                }

                // The log4net section is read from the executable's .config file next to it.
                XElement log4netNode = XDocument.Load(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath + ".config").Root.Element("log4net");
                if(log4netNode != null)
                {
                    foreach(XElement appenderNode in log4netNode.Elements("appender"))
                    {
                        XElement fileNode = appenderNode.Element("file");
                        if(fileNode is XElement)
                        {
                            string outputFile = (string)fileNode.Attribute("value");
                            if(outputFile != null)
                            {
                                // log4net paths use ${NAME} tokens, which go through the same
                                // lookup order as the sink paths.
                                outputFile = Regex.Replace(outputFile, @"\${(?<v>[^}]+)}", m =>
                                {
                                    string v = m.Groups["v"].Value;
                                    return userEnvironment.TryGetValue(v, out string value) ? value : (Environment.GetEnvironmentVariable(v) ?? "");
                                });
                                // Write access goes on the folder that contains the log file, not
                                // on the file itself.
                                string outputDir = Path.GetDirectoryName(outputFile);
                                if(!Directory.Exists(outputDir))
                                {
                                    Directory.CreateDirectory(outputDir);
                                }
                                EnsureDirectorySecurity(outputDir, identity, identityString, FileSystemRights.Write);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure is logged and printed, remaining folders are skipped, and the
                // service stays installed.
                _log.Error(e);
                Console.WriteLine("Failed to set directory security: " + e.Message);
            }
        }

        /// <summary>
        /// Adds an inheritable Allow rule only if no explicit or inherited Allow rule for this SID
        /// already covers every requested right. For example, an existing ReadAndExecute rule does
        /// not cover a Write request, so a new rule is added. The rule applies to subfolders and
        /// files.
        /// </summary>
        private static void EnsureDirectorySecurity(string path, SecurityIdentifier identity, string identityString, FileSystemRights rights)
        {
            DirectoryInfo dInfo = new DirectoryInfo(path);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            if(!dSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>()
                .Any(e => e.AccessControlType == AccessControlType.Allow && Equals(identity, e.IdentityReference) && (e.FileSystemRights & rights) == rights))
            {
                dSecurity.AddAccessRule(new FileSystemAccessRule(identity, rights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);
                Console.WriteLine("Granted {0} {1} permissions for {2}", identityString, rights, path);
            }
        }

        /// <summary>
        /// The service starts automatically, with a display name equal to its service name. The
        /// assemblypath context parameter is the command line the service control manager runs, for
        /// example "C:\app\Recorder.exe" "C:\My Data\rec.json". For uninstall, parameters is null
        /// and only the executable path is used.
        /// </summary>
        private static Installer GetInstaller(ServiceAccount serviceAccount, string serviceName, string parameters)
        {
            var processInstaller = new ServiceProcessInstaller
            {
                Account = serviceAccount
            };

            var serviceInstaller = new ServiceInstaller
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = serviceName,
                DisplayName = serviceName,
            };

            Installer installer = new Installer()
            {
                Installers =
                {
                    processInstaller,
                    serviceInstaller,
                },
            };

            List<string> exePath = new List<string>();
            exePath.Add("\"" + Assembly.GetEntryAssembly().Location + "\"");
            if(!string.IsNullOrEmpty(parameters))
            {
                exePath.Add(parameters);
            }

            string assemblyPath = String.Join(" ", exePath);
            installer.Context = new InstallContext();
            installer.Context.Parameters.Add("assemblypath", assemblyPath);

            return installer;
        }

        /// <summary>
        /// Returns a set of variables from a user account. Based on the information available in the registry.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetUserEnvironment(ServiceAccount user)
        {
            string userId;
            switch(user)
            {
                case ServiceAccount.LocalService:
                    // The string chosen for each account is the name of its subkey under
                    // HKEY_USERS.
                    userId = "S-1-5-19";
                    break;
                case ServiceAccount.NetworkService:
                    userId = "S-1-5-20";
                    break;
                case ServiceAccount.LocalSystem:
                    userId = "S-1-5-18";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            using(RegistryKey userKey = Registry.Users.OpenSubKey(userId, false))
            {
                if(userKey != null)
                {
                    // Derive environment variables from known paths that are not always set for service users
                    string userProfile = user == ServiceAccount.LocalSystem
                        ? Environment.SystemDirectory + @"\config\systemprofile"
                        : Environment.ExpandEnvironmentVariables(@"%windir%\ServiceProfiles\" + user.ToString());
                    yield return new KeyValuePair<string, string>("USERPROFILE", userProfile);
                    // HOMEDRIVE takes the first two characters, such as C:, and HOMEPATH takes the
                    // rest, such as \Windows\ServiceProfiles\LocalService.
                    yield return new KeyValuePair<string, string>("HOMEDRIVE", userProfile.Substring(0, 2));
                    yield return new KeyValuePair<string, string>("HOMEPATH", userProfile.Substring(2));
                    yield return new KeyValuePair<string, string>("LOCALAPPDATA", Path.Combine(userProfile, "AppData", "Local"));

                    // Add everything from HKEY_USERS\[uid]\Environment
                    using(RegistryKey envRegKey = userKey.OpenSubKey("Environment", false))
                    {
                        if(envRegKey != null)
                        {
                            foreach(string value in envRegKey.GetValueNames())
                            {
                                // Allow registry key to override environment variables
                                string data = envRegKey.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                                if(data != null)
                                {
                                    yield return new KeyValuePair<string, string>(value, data);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
