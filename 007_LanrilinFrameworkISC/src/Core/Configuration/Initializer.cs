/*
 * Builds an Application's runtime settings from XML and the file system, and also holds the static
 * configuration objects on Application. Load first picks a base directory (Settings.Directory)
 * from several candidates. It then reads the application file: parameters, .isc definition paths,
 * threading limits, monitors, collections, services, threadings and shared sockets. After that it
 * reads the framework configuration: plugins found in folders and plugins listed in the
 * configuration file. The application file must come first, because plugin XML is filled in from
 * the collected parameters. Initialize is called later to resolve parameters and merge every
 * parsed definition into the shared ISCContext.Repository; Unload empties the collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Language;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;

namespace Lanrilin.Framework.ISC.Core.Configuration
{
    internal static class Initializer
    {
        #region Configuration file reading

        /// <summary>
        /// The directory is joined to the filename with no separator, so callers pass a directory
        /// ending in one. A missing file gives "" instead of an error. Each
        /// &lt;include&gt;name&lt;/include&gt; tag is replaced by that file's own expanded content,
        /// read from the same directory. An include that names a missing file disappears, because
        /// it becomes "".
        /// </summary>
        private static string ReadAllContent(string directory, string filename)
        {
            if (!File.Exists(directory + filename))
                return "";

            // Matches are taken from the unexpanded text, so includes nested inside an included
            // file are expanded by the recursive call, not by this loop. StringBuilder.Replace
            // swaps every identical tag at once.
            var includeRegex = new Regex("<include>(?<filename>[^<]+)</include>", RegexOptions.Singleline);
            var content = File.ReadAllText(directory + filename);
            var newContent = new StringBuilder(content);
            var includeMatches = includeRegex.Matches(content);
            for (var i = 0; i < includeMatches.Count; i++)
            {
                var m = includeMatches[i];
                var include = m.Groups["filename"].Value;
                newContent = newContent.Replace(
                    "<include>" + include + "</include>",
                    ReadAllContent(directory, include)
                    );
            }
            return newContent.ToString();
        }

        #endregion

        #region Framework configuration

        /// <summary>
        /// Expects the layout &lt;base&gt;/&lt;plugins&gt;/&lt;type&gt;/&lt;plugin&gt;/ containing
        /// ISC.*.dll or ISC.*.exe, and lower-cases the folder names to use as keys. Entries added
        /// here can later be overwritten by the configuration file, because
        /// LoadFrameworkConfiguration runs this method first.
        /// </summary>
        private static void LoadFrameworkConfigurationFromDirectory(Application a)
        {
            // check plugin directory
            var dir = Settings.Directory + Path.DirectorySeparatorChar + Settings.PluginsDirectoryName;
            if (!Directory.Exists(dir))
                return;

            // check every type (inbound, outbound)
            var types = Directory.GetDirectories(dir);
            foreach (var t in types)
            {
                // check plugin (type)
                var type = t.Substring(t.LastIndexOf(Path.DirectorySeparatorChar) + 1).ToLower();
                a.Plugins.Add(type, new Dictionary<string, Application.PluginConfiguration>());

                // check plugin (name)
                var plugins = Directory.GetDirectories(t);
                foreach (var p in plugins)
                {
                    var plugin = p.Substring(p.LastIndexOf(Path.DirectorySeparatorChar) + 1).ToLower();
                    // find plugin dll
                    var pluginDlls = Directory.GetFiles(p, "ISC.*.dll");
                    // An .exe is searched for only when the folder has no matching .dll. If
                    // several files match, only the first is used.
                    if (pluginDlls.Length == 0)
                        pluginDlls = Directory.GetFiles(p, "ISC.*.exe");

                    // A plugin folder with neither kind of file is skipped, but its type still
                    // gets an empty dictionary.
                    if (pluginDlls.Length > 0)
                    {
                        var pluginDir = pluginDlls[0].Substring(0, pluginDlls[0].LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        // The plugin's XML sits beside the assembly with the extension changed,
                        // e.g. ISC.Tcp.dll reads ISC.Tcp.xml, including any <include> files.
                        var pluginXml = pluginDlls[0].Substring(pluginDlls[0].LastIndexOf(Path.DirectorySeparatorChar) + 1).Replace(Path.GetExtension(pluginDlls[0]), ".xml");
                        var pluginConfigurationContent = ReadAllContent(pluginDir, pluginXml);
                        foreach (var pair in a.Parameters)
                        {
                            // Every $PAR:name$ token is replaced by the parameter's value, e.g.
                            // with Host=srv1 the text "$PAR:Host$" becomes "srv1".
                            pluginConfigurationContent = pluginConfigurationContent.Replace("$PAR:" + pair.Key + "$", pair.Value);
                        }
                        var pluginConfiguration = new GenericConfiguration();
                        // A missing or blank XML leaves the plugin with an empty configuration
                        // instead of making the parse fail.
                        if (!string.IsNullOrWhiteSpace(pluginConfigurationContent))
                            pluginConfiguration.LoadFromXml(XElement.Parse(pluginConfigurationContent), false);

                        // Changes the extension to "." and appends the suffix, then keeps only the
                        // file name, e.g. /p/ISC.Tcp.dll becomes /p/ISC.Tcp.ProviderFactory and
                        // then ISC.Tcp.ProviderFactory.
                        var providerFactoryName = pluginDlls[0].Replace(Path.GetExtension(pluginDlls[0]), ".") + "ProviderFactory";
                        providerFactoryName = Path.GetFileName(providerFactoryName);

                        var plconf = Application.PluginConfiguration.Create(type, plugin, pluginDlls[0], providerFactoryName, pluginConfiguration);

                        a.Plugins[type].Add(plugin, plconf);
                    }
                }
            }
        }

        /// <summary>
        /// When FrameworkConfiguration is already set (from XML given to Load), the file is not
        /// read. In that case no $PAR substitution is done, because that XML is parsed as given.
        /// With no file and no XML, the method returns without adding plugins.
        /// </summary>
        private static void LoadFrameworkConfigurationFromFile(Application a)
        {
            if (Application.FrameworkConfiguration == null)
            {
                var filename = Settings.Directory + Path.DirectorySeparatorChar + Settings.ConfigurationFilename;
                if (File.Exists(filename))
                {
                    string content = ReadAllContent(Settings.Directory + Path.DirectorySeparatorChar, Settings.ConfigurationFilename);
                    foreach (var pair in a.Parameters)
                    {
                        content = content.Replace("$PAR:" + pair.Key + "$", pair.Value);
                    }
                    Application.FrameworkConfiguration = new GenericConfiguration();
                    Application.FrameworkConfiguration.LoadFromXml(XElement.Parse(content), true);
                    // Only the configuration child is kept, so the plugins/... paths below are
                    // relative to it.
                    Application.FrameworkConfiguration = Application.FrameworkConfiguration.Get("configuration");
                }
                else
                {
                    return;
                }
            }
            var classCount = Application.FrameworkConfiguration.GetList("plugins/class").Count;
            for (var cls = 0; cls < classCount; cls++)
            {
                var clsName = Application.FrameworkConfiguration
                                         .Get("plugins/class[" + cls + "]/name").Value.ToLower();
                // A class already created by the folder scan is reused, so both sources merge
                // under one lower-cased class name.
                if (!a.Plugins.ContainsKey(clsName))
                    a.Plugins.Add(clsName, new Dictionary<string, Application.PluginConfiguration>());

                var pluginCount = Application.FrameworkConfiguration
                                               .GetList("plugins/class[" + cls + "]/plugin").Count;
                for (var pl = 0; pl < pluginCount; pl++)
                {
                    var plTag = "plugins/class[" + cls + "]/plugin[" + pl + "]";
                    var plName = Application.FrameworkConfiguration
                                            .Get(plTag + "/name").Value.ToLower();
                    if (!a.Plugins[clsName].ContainsKey(plName))
                        a.Plugins[clsName].Add(plName, new Application.PluginConfiguration());

                    var conf = Application.FrameworkConfiguration
                                          .Get(plTag + "/configuration");
                    var asmFilename = Application.FrameworkConfiguration
                                                 .Get(plTag + "/assembly").Value;

                    // Takes the part after the last separator; with no separator, LastIndexOf
                    // returns -1 and the whole name is kept.
                    var fileName = asmFilename.Substring(asmFilename.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                    // E.g. assembly lib/ISC.Http.dll gives ISC.Http.ProviderFactory.
                    var providerFactoryName = fileName.Replace(Path.GetExtension(fileName), ".") + "ProviderFactory";
                    // Plain assignment, so a file entry replaces a folder-scanned plugin that has
                    // the same class and name.
                    a.Plugins[clsName][plName] = Application.PluginConfiguration.Create(clsName, plName, asmFilename, providerFactoryName, conf);
                }
            }
        }
        /// <summary>
        /// Resets the static configuration on every call, so a previous Load's settings never leak
        /// into this one.
        /// </summary>
        private static void LoadFrameworkConfiguration(Application a, string configXML)
        {
            Application.FrameworkConfiguration = null;
            if (configXML != null)
            {
                Application.FrameworkConfiguration = new GenericConfiguration();
                Application.FrameworkConfiguration.LoadFromXml(XElement.Parse(configXML), true);
                // Narrowed to its configuration child, as the framework file is.
                Application.FrameworkConfiguration = Application.FrameworkConfiguration.Get("configuration");
            }

            try
            {
                LoadFrameworkConfigurationFromDirectory(a);
                LoadFrameworkConfigurationFromFile(a);

                // After loading, FrameworkConfiguration is never left null: it falls back to an
                // empty configuration element.
                if (Application.FrameworkConfiguration == null)
                {
                    Application.FrameworkConfiguration = new GenericConfiguration();
                    Application.FrameworkConfiguration.LoadFromXml(XElement.Parse("<configuration></configuration>"), false);
                }
            }
            catch (Exception e)
            {
                // Any failure, including malformed XML in a plugin file or the configuration file,
                // surfaces as a ConfigurationException.
                throw new ConfigurationException("Cannot load configuration. Is it correct?", e);
            }
        }

        #endregion

        #region Application configuration

        #region Static methods

        /// <summary>
        /// Keeps the first value for a name and never overwrites a parameter that was set before
        /// Load. Each value is resolved against the parameters collected so far, so only earlier
        /// entries are available to it.
        /// </summary>
        private static void LoadParameters(Application application)
        {
            foreach (var prm in Application.ApplicationConfiguration.GetList("parameter"))
            {
                var key = prm.Get("name").Value;
                if (!application.Parameters.ContainsKey(key))
                {
                    application.Parameters[key] = InitializerHelper.ResolveValue(prm.Get("value").Value, application.Parameters);
                }
            }
        }

        /// <summary>
        /// "." stands for the base directory. Other relative paths resolve against the process's
        /// current directory. Collects *.isc files recursively, and a missing directory is ignored.
        /// Unlike explicit file entries, there is no duplicate check here.
        /// </summary>
        private static void LoadRepositoryDirectory(String directory, Application application)
        {
            if (directory.Equals("."))
            {
                directory = Settings.Directory;
            }
            if (!Directory.Exists(directory)) return;

            application.Definitions.AddRange(Directory.GetFiles(directory, "*.isc"));
            foreach (var d in Directory.GetDirectories(directory))
            {
                LoadRepositoryDirectory(d, application);
            }
        }

        /// <summary>
        /// Explicit files are processed before directories.
        /// </summary>
        private static void LoadDefinitions(Application application)
        {
            // file count
            var fileCount = Application.ApplicationConfiguration.GetList("repository/file").Count;
            // directory count
            var directoryCount = Application.ApplicationConfiguration.GetList("repository/directory").Count;

            for (var f = 0; f < fileCount; f++)
            {
                var fileName = Application.ApplicationConfiguration
                                          .Get("repository/file[" + f + "]").Value;
                // A relative file entry is taken relative to the base directory, e.g. defs/a.isc
                // becomes <base>/defs/a.isc.
                if (!Path.IsPathRooted(fileName))
                    fileName = Settings.Directory + Path.DirectorySeparatorChar + fileName;

                // Skips an exact duplicate path string; the same file written differently is still
                // added twice.
                if (!application.Definitions.Contains(fileName))
                    application.Definitions.Add(fileName);
            }

            for (var d = 0; d < directoryCount; d++)
            {
                LoadRepositoryDirectory(Application.ApplicationConfiguration
                                                   .Get("repository/directory[" + d + "]").Value, application);
            }
        }

        /// <summary>
        /// For a family named io with application 4 and internal 8, this sets
        /// ThreadingModel["io"]=4 and ThreadingModel["io"+internal extension]=8. A missing or
        /// non-numeric value fails TryParse and sets nothing, and a repeated family name overwrites
        /// the earlier one.
        /// </summary>
        private static void LoadThreadingModel(Application application)
        {
            foreach (var threadingFamiliy in Application.ApplicationConfiguration.GetList("threading/family"))
            {
                var key = threadingFamiliy.Get("name").Value;
                if (key != null)
                {
                    int max;
                    if (int.TryParse(threadingFamiliy.Get("application").Value, out max))
                    {
                        application.ThreadingModel[key] = max;
                    }
                    if (int.TryParse(threadingFamiliy.Get("internal").Value, out max))
                    {
                        application.ThreadingModel[key + Settings.ThreadingInternalFamilyExtention] = max;
                    }
                }
            }
        }

        private static void LoadMonitoring(Application application)
        {
            var monitors = Application.ApplicationConfiguration
                                      .GetList("monitoring/use").Select(m => m.Value).ToList();
            application.Monitors.AddRange(monitors);
        }

        /// <summary>
        /// Every "*" is removed, not only a trailing one, e.g. "orders.*" is stored as "orders.".
        /// </summary>
        private static void LoadNoDiscardServices(Application application)
        {
            var services = Application.ApplicationConfiguration
                                      .GetList("nodiscard/on").Select(s => s.Value.Replace("*", "")).ToList();
            application.NoDiscardServices.AddRange(services);
        }

        /// <summary>
        /// The optional fields clear, notification, type and owner are applied only when they
        /// resolve to a non-null value; otherwise the CollectionInformation defaults stay. A
        /// repeated identifier replaces the earlier collection.
        /// </summary>
        private static void LoadCollections(Application application)
        {
            // count collections
            var collectionCount = Application.ApplicationConfiguration
                                             .GetList("collections/collection").Count;

            for (var c = 0; c < collectionCount; c++)
            {
                var identifier = Application.ApplicationConfiguration
                                            .Get("collections/collection[" + c + "]/identifier").Value;
                var collection = new CollectionInformation { Identifier = identifier };
                var tClear = InitializerHelper.ResolveValue(Application.ApplicationConfiguration
                                                                        .Get("collections/collection[" + c + "]/clear").Value,
                                                            application.Parameters);
                if (tClear != null)
                    collection.ClearStorage = bool.Parse(tClear);
                var tNotification = InitializerHelper.ResolveValue(Application.ApplicationConfiguration
                                                                               .Get("collections/collection[" + c + "]/notification").Value,
                                                                   application.Parameters);
                if (tNotification != null)
                    collection.NotificationMode = (CollectionNotificationMode)Enum.Parse(typeof(CollectionNotificationMode), tNotification);
                var tType = InitializerHelper.ResolveValue(Application.ApplicationConfiguration
                                                                      .Get("collections/collection[" + c + "]/type").Value,
                                                           application.Parameters);
                if (tType != null)
                    collection.Type = tType;
                var tOwner = InitializerHelper.ResolveValue(Application.ApplicationConfiguration
                                                                       .Get("collections/collection[" + c + "]/owner").Value,
                                                            application.Parameters);
                if (tOwner != null)
                    collection.Owner = tOwner;

                application.Collections[identifier] = collection;
            }
        }

        /// <summary>
        /// The key is scope + "/" + subject with every "*" removed, e.g. scope "a.*" and subject
        /// "b*" give "a./b". A repeated key overwrites the earlier service in both maps.
        /// </summary>
        private static void LoadServices(Application application)
        {
            // service count
            var serviceCount = Application.ApplicationConfiguration.GetList("services/service").Count;
            for (var s = 0; s < serviceCount; s++)
            {
                var key = Application.ApplicationConfiguration.Get("services/service["
                                                                    + s + "]/scope", true).Value.Replace("*", "");
                key += "/" + Application.ApplicationConfiguration.Get("services/service["
                                                                       + s + "]/subject", true).Value.Replace("*", "");

                var value = new ServiceInformation();
                var innerValue = new Application.ServiceConfiguration();
                var addresses = new List<EndpointAddress>();
                var endpointsCount = Application.ApplicationConfiguration
                                                .GetList("services/service[" + s + "]/endpoints/endpoint").Count;

                for (var ep = 0; ep < endpointsCount; ep++)
                {
                    var protocol = InitializerHelper.ResolveValue(Application.ApplicationConfiguration.Get("services/service["
                                                              + s + "]/endpoints/endpoint[" + ep + "]/protocol").Value,
                                                                  application.Parameters);
                    var address = InitializerHelper.ResolveValue(Application.ApplicationConfiguration.Get("services/service["
                                                             + s + "]/endpoints/endpoint[" + ep + "]/address").Value,
                                                                 application.Parameters);
                    // Protocol and address are each resolved against the parameters before the
                    // EndpointAddress is built.
                    addresses.Add(new EndpointAddress(protocol, address));
                }
                innerValue.Endpoints = addresses.ToArray();

                // ServiceInformation is stored as created, while the endpoints go only to
                // InnerServices under the same key.
                application.Services[key] = value;
                application.InnerServices[key] = innerValue;
            }
        }

        /// <summary>
        /// Produces one SharedSocket per subject, each paired with its entry's shareId and with "*"
        /// stripped from the subject.
        /// </summary>
        private static void LoadSharedSockets(Application application)
        {
            var entries = Application.ApplicationConfiguration.GetList("shareSockets/entry");
            foreach (var entry in entries)
            {
                var shareId = entry.Get("shareId").Value;
                var subjectList = entry.GetList("subject");
                foreach (var sub in subjectList)
                {
                    var value = sub.Value.Replace("*", "");
                    application.SharedSockets.Add(new Application.SharedSocket
                    {
                        Subject = value,
                        ShareId = shareId
                    });
                }
            }
        }

        private static void LoadThreadings(Application application)
        {
            // count threadings
            var threadingCount = Application.ApplicationConfiguration.GetList("threadings/threading").Count;

            for (var t = 0; t < threadingCount; t++)
            {
                var identifier = Application.ApplicationConfiguration
                                            .Get("threadings/threading[" + t + "]/identifier").Value;
                var family = InitializerHelper.ResolveValue(Application.ApplicationConfiguration.Get("threadings/threading["
                                 + t + "]/family").Value, application.Parameters);
                // Only the family is filled in; the other two arguments are null.
                var dispatchingcontext = new Threading.ThreadingInformation(family, null, null);
                application.Threadings[identifier] = dispatchingcontext;
            }
        }

        /// <summary>
        /// XML passed in takes priority over the file. If there is no file either, a bare root
        /// element is parsed. Parameters are loaded before every other section so that later
        /// sections can resolve against them.
        /// </summary>
        private static void LoadApplicationFile(Application application, string configXML)
        {
            if (configXML == null)
            {
                var filename = Settings.Directory + Path.DirectorySeparatorChar + Settings.ApplicationFilename;
                if (File.Exists(filename))
                {
                    configXML = ReadAllContent(Settings.Directory + Path.DirectorySeparatorChar, Settings.ApplicationFilename);
                }
                else
                {
                    configXML = "<root></root>";
                }
            }

            try
            {
                Application.ApplicationConfiguration = new GenericConfiguration();
                Application.ApplicationConfiguration.LoadFromXml(XElement.Parse(configXML), true);
                Application.ApplicationConfiguration = Application.ApplicationConfiguration.Get("application");

                LoadParameters(application);

                LoadDefinitions(application);

                LoadThreadingModel(application);

                LoadMonitoring(application);

                LoadNoDiscardServices(application);

                LoadCollections(application);

                LoadServices(application);

                LoadThreadings(application);

                LoadSharedSockets(application);
            }
            catch (Exception e)
            {
                // The message template puts the inner message at {0} and the whole XML at {1}.
                throw new ConfigurationException(
                    "Can't parse application file {1}. Is it correct and complete? Inner exception: {0}", e,
                    e.Message, configXML);
            }

            // Defaults are added only when absent, after the configured parameters, so configured
            // values always win.
            if (!application.Parameters.ContainsKey(Settings.DomainParameter))
                application.Parameters.Add(Settings.DomainParameter, "DefaultDomain");
            if (!application.Parameters.ContainsKey(Settings.MachineNameParameter))
                application.Parameters.Add(Settings.MachineNameParameter, InitializerHelper.MachineName);
            if (!application.Parameters.ContainsKey(Settings.ProcessIdParameter))
                application.Parameters.Add(Settings.ProcessIdParameter, InitializerHelper.ProcessId.ToString());
            if (!application.Parameters.ContainsKey(Settings.SharedCommandActiveTime))
                application.Parameters.Add(Settings.SharedCommandActiveTime, "5");

            // The default owner embeds a $PAR token for the machine-name parameter plus the module
            // file name with spaces removed, e.g. "My App.exe" gives "$PAR:<machine
            // param>$/MyApp.exe".
            if (!application.Parameters.ContainsKey(Settings.OwnerParameter))
                application.Parameters.Add(Settings.OwnerParameter, "$PAR:" + Settings.MachineNameParameter + "$/" +
                                                                    Path.GetFileName(InitializerHelper.ModuleName)
                                                                        .Replace(" ", ""));

            // The default family gets an application limit of 1 and an internal limit of 32 unless
            // the configuration set them.
            if (!application.ThreadingModel.ContainsKey(Settings.ThreadingDefaltFamily))
                application.ThreadingModel[Settings.ThreadingDefaltFamily] = 1;
            if (!application.ThreadingModel.ContainsKey(Settings.ThreadingDefaltFamily + Settings.ThreadingInternalFamilyExtention))
                application.ThreadingModel[Settings.ThreadingDefaltFamily + Settings.ThreadingInternalFamilyExtention] = 32;

            var path = Settings.Directory + Path.DirectorySeparatorChar + Settings.RepositoryDirectoryName;
            // This fallback applies only when neither files nor directories were configured. It
            // scans the repository folder, or the whole base directory when that folder does not
            // exist.
            if (application.Definitions.Count == 0)
            {
                if (Directory.Exists(path))
                {
                    LoadRepositoryDirectory(path, application);
                }
                else
                {
                    LoadRepositoryDirectory(Settings.Directory, application);
                }
            }
        }

        /// <summary>
        /// Parameters are walked by index with ElementAt instead of foreach because each value is
        /// written back into the same collection inside the loop.
        /// </summary>
        internal static void Initialize(Application application)
        {
            try
            {
                for (var p = 0; p < application.Parameters.Count(); p++)
                {
                    var item = application.Parameters.ElementAt(p);
                    application.Parameters[item.Key] = InitializerHelper.ResolveValue(item.Value, application.Parameters);
                }
            }
            catch (Exception e)
            {
                throw new InitializationException("Error while initializing application parameters", e);
            }

            // load definitions, this method will parse attached .isc files and populate the Repository object
            // this is a static operation and the definitions are available throughout the application
            try
            {
                // Definitions are merged in list order. If one fails, the loop stops, and the
                // definitions merged before it stay in the shared repository.
                foreach (var def in application.Definitions)
                    ISCContext.Repository.Merge(Parser.Parse(def));
            }
            catch (Exception e)
            {
                throw new InitializationException("Error while loading repository definitions", e);
            }
        }

        #endregion

        #region Direcotory selection

        /// <summary>
        /// Returns true, without setting anything, when directory access is not allowed; Load then
        /// stops at its first candidate. Otherwise a directory is accepted if it has the plugins
        /// subfolder or, failing that, the framework configuration file, and it becomes
        /// Settings.Directory.
        /// </summary>
        private static bool CheckAndSetDirectory(string directory)
        {
            // Evaluate only when directory access is allowed
            if (!Directory.AccessAllowed)
                return true;

            if (string.IsNullOrEmpty(directory))
            {
                return false;
            }
            var ok = true;
            foreach (var d in new[] { Settings.PluginsDirectoryName })
            {
                if (!System.IO.Directory.Exists(directory + Path.DirectorySeparatorChar + d))
                    ok = false;
            }

            if (!ok)
            {
                if (!File.Exists(directory + Path.DirectorySeparatorChar + Settings.ConfigurationFilename))
                    return false;
            }

            Settings.Directory = directory;

            return true;
        }

        #endregion

        #region Assembly loading

        /// <summary>
        /// Candidates are tried in this order: the preset Settings.Directory, the working
        /// directory, the module's folder and the assembly's folder. If none is accepted,
        /// Settings.Directory keeps its previous value. The application file is loaded before the
        /// framework configuration because the latter substitutes the parameters it collects.
        /// </summary>
        internal static void Load(Application a, string libConfigXML, string appConfigXml)
        {
            // if directory has not been selected by the starter
            // trying with curen directory
            if (!CheckAndSetDirectory(Settings.Directory))
                // trying current directory
                if (!CheckAndSetDirectory(Directory.GetCurrentDirectory()))
                    // trying launcher executable assembly
                    if (!CheckAndSetDirectory(Directory.GetDirectoryName(InitializerHelper.ModuleName)))
                        // trying current assembly
                        if (!CheckAndSetDirectory(Directory.GetDirectoryName(InitializerHelper.AssemblyName)))
                        {
                        }

            LoadApplicationFile(a, appConfigXml);

            LoadFrameworkConfiguration(a, libConfigXML);
        }

        #endregion

        #region Unload

        /// <summary>
        /// Each collection is null-checked and emptied in place, so the Application object can be
        /// loaded again.
        /// </summary>
        internal static void Unload(Application a)
        {
            if (a.Plugins != null)
                a.Plugins.Clear();
            if (a.Parameters != null)
                a.Parameters.Clear();
            if (a.Definitions != null)
                a.Definitions.Clear();
            if (a.ThreadingModel != null)
                a.ThreadingModel.Clear();
            if (a.Monitors != null)
                a.Monitors.Clear();
            if (a.NoDiscardServices != null)
                a.NoDiscardServices.Clear();
            if (a.Collections != null)
                a.Collections.Clear();
            if (a.Services != null)
                a.Services.Clear();
            if (a.Threadings != null)
                a.Threadings.Clear();
        }

        #endregion

        #endregion
    }
}
