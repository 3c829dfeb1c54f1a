/*
 * Finds plugin assemblies named SMP_*.dll anywhere under the folder of the running assembly. From
 * them it creates every type that implements ISqlMatcherPlugin and reports the category "Database
 * Scripter", then orders the results by descending Sequence. Plugin() runs this scan once per
 * process. It initializes the candidates in that order and keeps the first one that reports Active
 * in a static field, which every COM-facing class calls through. GetPluginList() repeats the scan
 * on each call and returns fresh instances that have not been initialized.
 */
using System;
using System.Collections.Generic;
using Calsavio.SqlMatcher.Interfaces;
using System.IO;
using System.Reflection;

namespace SmoCOM
{
    static class PluginLoader
    {
        private static bool _pluginsLoaded = false;
        /// <summary>
        /// The single plugin handed out by Plugin(), so anything it keeps between calls is shared
        /// by every caller in the process.
        /// </summary>
        private static ISqlMatcherPlugin _plugin;

        public static IDatabaseScripterPlugin Plugin()
        {
            if (!_pluginsLoaded)
            {
                // Set before scanning, so a later call never rescans, even when no plugin turns
                // out Active and _plugin stays null.
                _pluginsLoaded = true;
                _plugin = null;
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                List<ISqlMatcherPlugin> plugs = getPluginsInPath(path);
                foreach (ISqlMatcherPlugin plug in plugs)
                {
                    // Plugins are initialized one at a time in list order, and the loop stops at
                    // the first Active one, so plugins after it are never initialized.
                    plug.Initialize();
                    if (plug.Active)
                    {
                        _plugin = plug;
                        break;
                    }
                }
            }
            // Gives null when no plugin was Active, or when the chosen plugin does not also
            // implement IDatabaseScripterPlugin.
            return _plugin as IDatabaseScripterPlugin;
        }

        /// <summary>
        /// Each call rescans the folder and constructs new instances; none of them is initialized
        /// or cached.
        /// </summary>
        public static List<ISqlMatcherPlugin> GetPluginList()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return getPluginsInPath(path);
        }

        private static List<ISqlMatcherPlugin> getPluginsInPath(string path)
        {
            SortedDictionary<double, ISqlMatcherPlugin> plugs = new SortedDictionary<double, ISqlMatcherPlugin>();
            string[] pluginFileList = Directory.GetFiles(path, "SMP_*.dll", SearchOption.AllDirectories);

            // Keyed by bare file name, so once a DLL has loaded, same-named copies in other
            // subdirectories are skipped; the entry is added only after LoadFrom succeeds, so a
            // copy that failed to load does not block a later one.
            Dictionary<string, string> processedFiles = new Dictionary<string, string>();

            foreach (string rawPluginFileName in pluginFileList)
            {
                string pluginFileName = Path.GetFileName(rawPluginFileName);
                if (processedFiles.ContainsKey(pluginFileName))
                    continue;
                // Any exception inside one assembly ends work on that assembly's remaining types
                // and is swallowed, so one bad type can hide later valid types in the same DLL.
                // Causes include a load failure, a type without a public parameterless
                // constructor, a failed cast or a repeated Sequence key.
                try
                {
                    Assembly varAssembly = Assembly.LoadFrom(rawPluginFileName);
                    processedFiles.Add(pluginFileName, rawPluginFileName);
                    foreach (Type varType in varAssembly.GetTypes())
                    {
                        TypeFilter InterfaceFilter = new TypeFilter(PluginInterfaceFilter);
                        string[] InterfaceNames = new string[] { "Calsavio.SqlMatcher.Interfaces.ISqlMatcherPlugin" };
                        foreach (string Interface in InterfaceNames)
                        {
                            // Interfaces are matched by their full name as a string, not by type
                            // identity.
                            Type[] aInterfaces = varType.FindInterfaces(InterfaceFilter, Interface);
                            if (aInterfaces.Length > 0)
                            {
                                object varObj = Activator.CreateInstance(varType, false);
                                if (varObj != null)
                                {
                                    ISqlMatcherPlugin varPlugin = (ISqlMatcherPlugin)varObj;
                                    // Sequence becomes a SortedDictionary key, so a second plugin
                                    // with an equal Sequence makes Add throw.
                                    if (varPlugin.Category == "Database Scripter")
                                        // save this plugin...
                                        plugs.Add(varPlugin.Sequence, varPlugin);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            List<ISqlMatcherPlugin> varPlugs = new List<ISqlMatcherPlugin>();
            foreach (double key in plugs.Keys)
            {
                ISqlMatcherPlugin plugin = plugs[key];
                // Inserting at the front reverses the ascending key order, so the highest Sequence
                // comes first: keys 1.0 and 2.5 give the list [2.5 plugin, 1.0 plugin].
                varPlugs.Insert(0, plugin);
            }
            return varPlugs;
        }

        /// <summary>
        /// Delegate for FindInterfaces; criteriaObj carries the interface name, which is compared
        /// with the type's ToString(), its full name for a non-generic type.
        /// </summary>
        public static bool PluginInterfaceFilter(Type typeObj, object criteriaObj)
        {
            if (typeObj.ToString() == criteriaObj.ToString())
                return true;
            else
                return false;
        }
    }
}
