/*
 * Finds XML plugin manifests under a folder, checks each one's minimum host version, and either
 * loads the named assembly or prepares the named PowerShell script in one shared runspace,
 * recording an instance of every listed plugin type that passes the type filter. LoadAllManifests
 * walks the folder tree and hands each file to LoadManifest. While a manifest loads, a temporary
 * resolve handler looks for dependencies in that manifest's folder. Afterwards the folder joins
 * _pluginDirs, so the handler added in the constructor keeps resolving dependencies that plugin
 * assemblies request later. GetPlugins filters the recorded plugins by flag, and Dispose detaches
 * that handler, clears the plugins and closes the runspace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Resources;
using System.Xml.Linq;
using Lorvinor.Recorder.Evaluation.Analysis;
using Lorvinor.Recorder.Powershell;
using log4net;

namespace Lorvinor.Recorder.RecorderUI.Model
{
    /// <summary>
    /// Tool to load plugins from a directory.
    /// </summary>
    public class PluginManager : IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PluginManager));
        /// <summary>
        /// Each entry pairs the PluginType parsed from the manifest's Plugin element with the
        /// created instance, and GetPlugins tests Item1 against the requested flags.
        /// </summary>
        private readonly List<Tuple<PluginType, IPlugin>> _plugins = new List<Tuple<PluginType, IPlugin>>();
        /// <summary>
        /// Created on the first script manifest and then shared by every later script plugin, so
        /// the module import below runs only once.
        /// </summary>
        private Runspace _powershellRunSpace;

        /// <summary>
        /// List of all paths containing plugins.  This is used to ensure that plugins are only loaded
        /// if their path is registered as a plugin directory.
        /// </summary>
        private readonly List<string> _pluginDirs = new List<string>();

        /// <summary>
        /// Create the plugin manager.
        /// </summary>
        public PluginManager()
        {
            // Needed for dependencies requested after LoadManifest has returned, when its
            // temporary Resolve handler is already detached.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
        }

        /// <summary>
        /// This method is attached as an eventhandler to the assembly resolve event.  It checks if the
        /// assembly being requested is in a plugin directory, and if so it loads that assembly if
        /// it exists.
        /// </summary>
        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only requests from an assembly that has a file location are handled, and returning
            // null leaves the load to fail or to other handlers.
            if (args.RequestingAssembly != null && args.RequestingAssembly.Location != null)
            {
                string requestingDir = Path.GetDirectoryName(args.RequestingAssembly.Location);
                // Directories are compared case-insensitively, matching Windows paths.
                if (_pluginDirs.Contains(requestingDir, StringComparer.OrdinalIgnoreCase))
                {
                    string fileName = Path.Combine(requestingDir, new AssemblyName(args.Name).Name + ".dll");
                    if (File.Exists(fileName))
                        return Assembly.LoadFrom(fileName);
                }
            }
            return null;
        }

        /// <summary>
        /// Return a list of plugins of the specified type.
        /// </summary>
        /// <param name="pluginType">The plugin type(s) to return.</param>
        public IEnumerable<IPlugin> GetPlugins(PluginType pluginType)
        {
            // A plugin matches if it shares any flag with the request, so a plugin registered with
            // flags A and B is returned for a request of just B, and combined request flags return
            // the union.
            return _plugins.Where(b => (b.Item1 & pluginType) != 0).Select(b => b.Item2);
        }

        public void InstallPlugin(string pluginBaseDir, string pluginZip)
        {
            
        }

        /// <summary>
        /// Load plugins from directory.
        /// </summary>
        public void LoadAllManifests(string dir, PluginType pluginTypeFilter)
        {
            // Recursive, so manifests in nested subfolders are loaded as well.
            foreach (string item in Directory.EnumerateFiles(dir, "*.pluginmanifest", SearchOption.AllDirectories))
            {
                try
                {
                    // The filter is passed through unchanged, so "Loaded" below is also logged for
                    // a manifest none of whose plugins matched.
                    LoadManifest(item, pluginTypeFilter);
                    _log.InfoFormat("Loaded plugin {0}", item);
                }
                catch (Exception err)
                {
                    // Only the message is logged and the loop continues, so one bad manifest never
                    // stops the others.
                    _log.ErrorFormat("Error loading plugin {0}: {1}", item, err.Message);
                }
            }
        }

        /// <summary>
        /// Load a plugin from a manifest file.  The output is registered in the <see cref="GetPlugins(PluginType)"/> list.
        /// </summary>
        /// <param name="manifestPath">Path to the .pluginmanifest file.</param>
        /// <param name="pluginTypeFilter">The plugin types to load.  Other plugins will be ignored.</param>
        public void LoadManifest(string manifestPath, PluginType pluginTypeFilter)
        {
            string pluginDir = Path.GetDirectoryName(manifestPath);
            XDocument doc = XDocument.Load(manifestPath);
            XElement root = doc.Root;
            // The root's local name is checked in any namespace.
            if (root == null || root.Name.LocalName != "PluginManifest") throw new FormatException("Bad PluginManifest");

            // Plugin children are looked up in the root's namespace, so a manifest declaring a
            // default xmlns still matches.
            XNamespace defaultNamespace = root.Name.Namespace;

            // Check the minimum version of the host required by the plugin.
            string minHostVersion = (string)root.Attribute("MinHostVersion");
            string assemblyName = (string)root.Attribute("AssemblyName");
            string script = (string)root.Attribute("Script");
            // Display name for the version error, falling back to the assembly or script name.
            string manifestName = (string)root.Attribute("Name") ?? assemblyName ?? script;
            if (minHostVersion != null)
            {
                // A malformed version string throws here and aborts this manifest.
                Version minVersion = Version.Parse(minHostVersion);
                Version runningVersion = Assembly.GetExecutingAssembly().GetName().Version;
                if (minVersion > runningVersion)
                    throw new NotSupportedException(String.Format(Properties.Resources.Plugin_MinHostVersion, manifestName, minVersion, runningVersion));
            }

            Assembly theAssembly = null;
            PowershellScriptWrapper powershellImplementation = null;
            // Attached before any load so the assembly itself and its dependencies can be found in
            // the manifest's folder, and detached in the finally block even when loading throws.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            try
            {
                // AssemblyName takes precedence when a manifest sets both attributes.
                if (assemblyName != null)
                {
                    // Open an assembly and create classes as requested by type.
                    theAssembly = Assembly.Load(assemblyName);
                }
                else if (script != null)
                {
                    // Create an instance of the powershell script.
                    if (_powershellRunSpace == null)
                    {
                        _powershellRunSpace = RunspaceFactory.CreateRunspace();
                        _powershellRunSpace.Open();
                        using (var powershell = System.Management.Automation.PowerShell.Create())
                        {
                            powershell.Runspace = _powershellRunSpace;
                            // Imports the module containing GetRecorderFrameCmdlet, turning its
                            // CodeBase URI into a local path, so scripts can call the recorder's
                            // cmdlets.
                            powershell.AddCommand("Import-Module").AddArgument(new Uri(typeof(GetRecorderFrameCmdlet).Assembly.CodeBase).LocalPath);
                            powershell.Invoke();
                        }
                    }

                    // The script path is taken relative to the manifest's folder.
                    string filename = Path.Combine(Path.GetDirectoryName(manifestPath), script);
                    powershellImplementation = new PowershellScriptWrapper(_powershellRunSpace, filename);
                    powershellImplementation.Run();
                }
                foreach (XElement pluginElement in root.Elements(defaultNamespace + "Plugin"))
                {
                    PluginType pluginType;
                    // Elements with a missing or unrecognized PluginType, or none of the filtered
                    // flags, are skipped silently.
                    if (Enum.TryParse((string)pluginElement.Attribute("PluginType"), out pluginType) && (pluginType & pluginTypeFilter) != 0)
                    {
                        IPlugin plugin = null;
                        if (theAssembly != null)
                        {
                            // Needs a public parameterless constructor. An unknown TypeName makes
                            // GetType return null and CreateInstance throw, which aborts the
                            // remaining elements while earlier ones stay registered.
                            plugin = (IPlugin)Activator.CreateInstance(theAssembly.GetType((string)pluginElement.Attribute("TypeName")));
                        }
                        if (plugin != null)
                            _plugins.Add(Tuple.Create(pluginType, plugin));
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            }

            // Register this path in the list.
            if (!_pluginDirs.Contains(pluginDir, StringComparer.OrdinalIgnoreCase))
                _pluginDirs.Add(pluginDir);

            /// <summary>
            /// This event handler is called when a plugin requires some dependant assembly.  This routine
            /// will assume that the assembly is in the same directory that the plugin came from.
            /// </summary>
            Assembly Resolve(object sender, ResolveEventArgs args)
            {
                // Captures pluginDir from LoadManifest and probes only for a .dll with the
                // requested simple name, returning null otherwise.
                string fileName = Path.Combine(pluginDir, new AssemblyName(args.Name).Name + ".dll");
                if (File.Exists(fileName))
                    return Assembly.LoadFrom(fileName);
                return null;
            }
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainOnAssemblyResolve;
            _plugins.Clear();
            if (_powershellRunSpace != null)
            {
                _powershellRunSpace.Dispose();
                // Cleared so that a later script manifest would create and open a fresh runspace.
                _powershellRunSpace = null;
            }
        }
    }
}
