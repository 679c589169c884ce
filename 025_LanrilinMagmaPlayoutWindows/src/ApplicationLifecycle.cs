/*
 * Runs the whole startup of the WPF playout application from its constructor and tears it down in
 * AppExit. Startup parses command-line switches and stops if system-wide mutexes show that another
 * instance, or one with the same configuration, is already running. It then loads the XML
 * configuration, creates logging, builds the component factory, loads plugin assemblies, merges
 * the plugins' configuration files, starts the plugins, applies configured shortcuts and shows the
 * main window. The results live in static properties that the rest of the program reads, and each
 * step depends on the ones before it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Controls;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Preferences;
using System.Collections.Generic;
using System.Windows.Input;
using System.IO;

namespace Lanrilin.Magma.Playout.Windows
{
    public class ApplicationLifecycle
    {
        private const string defaultAppConfig = "app-config.xml";
        /// <summary>
        /// Both mutexes stay held for the life of the process and are released only in AppExit.
        /// </summary>
        private Mutex mutex;
        private Mutex mutexConfig;
        /// <summary>
        /// Set only when a configuration name is given on the command line; otherwise it stays
        /// null.
        /// </summary>
        public static string UserConfigFile { get; private set; }

        public ApplicationLifecycle()
        {
            var filename = "";
            var allowMultipleInstances = true;
            var silent = false;

            // Element 0 is the program path, so parsing starts at index 1.
            string[] args = Environment.GetCommandLineArgs();
            if (args != null && args.Length > 1)
            {
                int count = 0;
                for (int i = 1; i < args.Length; i++)
                {
                    var arg = args[i];
                    if (arg.StartsWith("/") || arg.StartsWith("-"))
                    {
                        // For "-config:studio.xml", p becomes "config" and v becomes "studio.xml";
                        // a switch with no colon keeps an empty value.
                        var p = arg.Substring(1);
                        var v = "";
                        var n = p.IndexOf(':');
                        if (n >= 0)
                        {
                            v = p.Substring(n + 1);
                            p = p.Substring(0, n);
                        }
                        // Switch names are matched without regard to case, and unknown switches
                        // are ignored.
                        switch (p.ToLower())
                        {
                            case "config":
                                filename = v;
                                break;
                            case "unique":
                                allowMultipleInstances = false;
                                break;
                            case "silent":
                                silent = true;
                                break;
                        }
                    }
                    else
                    {
                        // Only the first bare argument is used as the configuration name. Because
                        // both this branch and /config assign filename, whichever comes last wins.
                        count++;
                        if (count == 1)
                        {
                            filename = arg;
                        }
                    }
                }
            }

            // IsFirstRunning() is evaluated first, so the global mutex is taken even when several
            // instances are allowed. If the mutex cannot be created, this counts as "already
            // running".
            if (!IsFirstRunning() && !allowMultipleInstances)
            {
                if (!silent) MessageBox.Show("An instance of the program is already running.", "Lanrilin Magma Playout", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returning early leaves Log, Factory and the other statics unset, which is why
                // AppExit checks each of them for null.
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Application.Current.Shutdown();
                return;
            }
            // This per-configuration check always runs, so two instances that use the same
            // configuration are refused even without /unique.
            if (!IsFirstRunning(filename))
            {
                if (!silent) MessageBox.Show("An instance of the program with the same configuration is already running.", "Lanrilin Magma Playout", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Application.Current.Shutdown();
                return;
            }

            var configFilename = defaultAppConfig;
            if (!String.IsNullOrEmpty(filename))
            {
                // The given name is resolved under a Configurations folder relative to the working
                // directory, while the default file is read from the working directory itself.
                configFilename = "Configurations/" + filename;
                UserConfigFile = filename;
            }

            if (File.Exists(configFilename))
            {
                XmlConfig = XDocument.Load(configFilename);
            }
            else
            {
                new MissingConfig().ShowDialog();
                Application.Current.Shutdown();
                return;
            }

            // The logger is created from this configuration, so it must exist before
            // Logger.Create.
            Config = new GenericConfiguration(XmlConfig.Root);

            Logger.Create(Config);
            Log = Logger.Get("Application");

            Log.WriteInfo("App version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
            // The handlers are attached only after Log exists, because HandleFatalException writes
            // to it.
            Application.Current.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

            // The context must exist before CreateFactory, which registers it as a constant
            // parameter.
            ApplicationContext = new PlayoutApplicationContext();
            Factory = CreateFactory();

            Factory.RegisterFutureAssemblies();
            Factory.RegisterAllAssemblies();

            // Assembly names come from the text of each plugins/plugin element.
            Factory.LoadAssemblies(Config.GetList("plugins/plugin").Select(p => p.Value));

            // The merge runs after the plugin assemblies load and before plugin singletons are
            // discovered, and it rebuilds the static Config from the merged XML.
            MergePluginsConfigIntoAppConfig();

            var plugins = Factory.DiscoverSingletons<IPlugin>();
            foreach (var plugin in plugins)
                plugin.OnStartup();

            // This runs after plugin startup and reads the merged XML, so shortcuts in a plugin
            // configuration file also apply.
            OverrideShortcuts();

            // Istanzio finestra
            Application.Current.MainWindow = new MainWindowView();
            Application.Current.MainWindow.Show();

            OnStartup();
        }

        /// <summary>
        /// Disposes the mutexes, then the factory's singletons, and releases logging last so that
        /// the earlier steps can still log.
        /// </summary>
        virtual public void AppExit(object sender, ExitEventArgs e)
        {
            if (Log != null) Log.WriteInfo("Disposing  mutexes");
            if (mutex != null) mutex.Dispose();
            if (mutexConfig != null) mutexConfig.Dispose();

            if (Log != null) Log.WriteInfo("Disposing singletons");
            if (Factory != null) Factory.Dispose();

            if (Log != null) Log.WriteInfo("App exit");
            Log = null;
            Logger.ReleaseAll();
        }

        virtual protected void OnStartup() { }

        internal static Logger Log { get; private set; }
        internal static GenericConfiguration Config { get; private set; }
        internal static LifetimeComponentFactory Factory { get; private set; }
        internal static XDocument XmlConfig { get; private set; }
        internal static PlayoutApplicationContext ApplicationContext { get; private set; }

        /// <summary>
        /// The Global\ prefix makes the name visible system-wide across sessions. The mutex is
        /// created without initial ownership, and any failure returns null.
        /// </summary>
        private Mutex GetMutex()
        {
            Mutex m = null;
            string mutexName = @"Global\Lanrilin.Magma.Playout";
            try { m = new Mutex(false, mutexName); }
            catch { m = null; }
            return m;
        }

        /// <summary>
        /// WaitOne(0) tries to acquire the mutex without waiting. Any exception, for example an
        /// abandoned mutex, is reported as "not first".
        /// </summary>
        private bool IsFirstRunning()
        {
            var result = false;
            try
            {
                mutex = GetMutex();
                if (mutex != null && mutex.WaitOne(0, false))
                {
                    result = true;
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        private bool IsFirstRunning(string userFilename)
        {
            var result = false;
            try
            {
                mutexConfig = GetMutex(userFilename);
                if (mutexConfig != null && mutexConfig.WaitOne(0, false))
                {
                    result = true;
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }
        
        /// <summary>
        /// The mutex name ends with the hash of the full path of the given name, or of the default
        /// configuration file when none is given, so each distinct path gets its own mutex.
        /// </summary>
        private Mutex GetMutex(string userFilename)
        {
            Mutex m = null;
            var filename = Path.GetFullPath(string.IsNullOrEmpty(userFilename) ? defaultAppConfig : userFilename);
            string mutexName = @"Global\Lanrilin.Magma.Playout." + filename.GetHashCode();
            try { m = new Mutex(false, mutexName); }
            catch { m = null; }
            return m;
        }

        /// <summary>
        /// Logs the exception and shows its full text to the user.
        /// </summary>
        private void HandleFatalException(Exception e)
        {
            Log.WriteFatal("!UNHANDLED EXCEPTION!: {0}", e);
            MessageBox.Show("A fatal error occured. Consider restarting the application as soon as possible!\n\n" + e.ToString(), "Fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleFatalException(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Marking the exception handled keeps the application running after the message box
        /// closes.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            HandleFatalException(e.Exception);
            e.Handled = true;
        }

        /// <summary>
        /// Every component the factory builds can receive the application context, the
        /// configuration, the factory itself and a preference store through this resolver. The
        /// configuration instance registered here is the one that exists at the time of the call.
        /// </summary>
        private LifetimeComponentFactory CreateFactory()
        {
            var factory = new LifetimeComponentFactory();

            var constParamResolver = new ConstantsParameterResolver();
            constParamResolver.Set<IApplicationContext>(ApplicationContext);
            constParamResolver.Set<GenericConfiguration>(Config);
            constParamResolver.Set<ComponentFactory>(factory);

            constParamResolver.Set<IPreferenceStorage>(new LocalFilePreferenceStorage("MagmaPlayout"));

            factory.DefaultParameterResolver = constParamResolver;

            return factory;
        }

        /// <summary>
        /// Replaces command key gestures with those from application/shortcuts/shortcut elements
        /// under the document root. Each problem skips only its own entry and is logged as a
        /// warning.
        /// </summary>
        private void OverrideShortcuts()
        {
            // Lookup is by command Name across the three lists in this order, so if two lists
            // share a name, the first match wins.
            var all = Commands.List.Concat(Controls.Commands.List).Concat(CommandsVideo.List);

            foreach (XElement sc in XmlConfig.XPathSelectElements("application/shortcuts/shortcut"))
            {
                var key = sc.Attribute("key")?.Value;
                var modifiers = sc.Attribute("modifiers")?.Value;
                var sCommand = sc.Attribute("command")?.Value;

                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(sCommand))
                {
                    Log.WriteWarning("ApplicationLifecycle.OverideShortcuts: missing mandatory key or command attributes from: {0}", sc.ToString());
                    continue;
                }

                var command = all.FirstOrDefault(c => c.Name == sCommand);

                if (command == null)
                {
                    Log.WriteWarning("ApplicationLifecycle.OverideShortcuts: command not found: {0}", sCommand);
                    continue;
                }

                // Parsing ignores case. For example, key="F2" with modifiers="Control|Shift" and
                // command="Exit" becomes Ctrl+Shift+F2 for Exit.
                if (!Enum.TryParse(key, true, out Key parsedKey))
                {
                    Log.WriteWarning("ApplicationLifecycle.OverideShortcuts: key not recognized: {0}", key);
                    continue;
                }

                var mods = ModifierKeys.None;
                if (!string.IsNullOrWhiteSpace(modifiers))
                {
                    foreach (var m in modifiers.Split('|'))
                    {
                        // An unrecognized modifier is skipped, but the gesture is still built from
                        // the modifiers that did parse.
                        if (!Enum.TryParse(m, true, out ModifierKeys modifier))
                        {
                            Log.WriteWarning("ApplicationLifecycle.OverideShortcuts: modifier not recognized: {0}", m);
                            continue;
                        }
                        mods |= modifier;
                    }
                }

                try
                {
                    // The KeyGesture constructor can throw for key and modifier combinations it
                    // does not support; the catch below logs this and moves on.
                    var gesture = new KeyGesture(parsedKey, mods);
                    // Existing gestures are cleared, so the configured shortcut replaces the
                    // defaults, such as Ctrl+Q for Exit, instead of adding to them.
                    if (command.InputGestures.Count > 0)
                    {
                        Log.WriteInfo("ApplicationLifecycle.OverideShortcuts: removing existing shortcut for command: {0}", sCommand);
                        command.InputGestures.Clear();
                    }
                    command.InputGestures.Add(gesture);
                    Log.WriteInfo("ApplicationLifecycle.OverideShortcuts: successfully added shortcut '{0}+{1}' for command: {2}", mods, parsedKey, sCommand);
                }
                catch (Exception e)
                {
                    Log.WriteWarning("ApplicationLifecycle.OverideShortcuts: exception: {0}", e);
                }
            }
        }

        internal void MergePluginsConfigIntoAppConfig()
        {
            // The XPath matches plugin elements at any depth. The default file name is derived
            // from the element's text, so plugin "Foo" loads "app-config.Foo.xml".
            foreach (XElement plugin in XmlConfig.XPathSelectElements("//plugins/plugin"))
            {
                // load and merge plugin configuration if specified
                Log.WriteInfo("Checking the plugin configuration for " + plugin.Value);
                String pluginConfigFile = plugin.Attribute("config")?.Value;
                if (string.IsNullOrEmpty(pluginConfigFile)) pluginConfigFile = "app-config." + plugin.Value + ".xml";
                try
                {
                    Log.WriteInfo("Try to load the plugin configuration " + pluginConfigFile);
                    XDocument pluginConfig = XDocument.Load(pluginConfigFile);

                    if (pluginConfig == null) continue;

                    // Each top-level element of the plugin file replaces all root children with
                    // the same name. AddFirst puts merged elements ahead of the existing ones.
                    foreach (XElement element in pluginConfig.Root.Elements())
                    {
                        var existingNodes = XmlConfig.Root.Elements(element.Name);
                        if (existingNodes.Any())
                        {
                            Log.WriteError("app.config contains already the node " + element.Name + " that is also used in the plugin configuration " + pluginConfigFile + ". " +
                                             "Those nodes will be replaced by plugin configuration.");
                            existingNodes.Remove();
                        }
                        XmlConfig.Root.AddFirst(element);
                    }
                }
                catch (FileNotFoundException e)
                {
                    // Only a missing file is caught here; other load or parse errors propagate out
                    // of the constructor.
                    var message = "Plugin configuration not found " + e;
                    Log.WriteError("PlayoutApplicationContext is unable to load plugin configuration {0}.\nException: {1}.\nInner Exception: {2}.", message, e.ToString(), e.InnerException != null ? e.InnerException.ToString() : "(no inner exception)");
                    MessageBox.Show(message, "Error loading plugin configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            Log.WriteInfo("Runtime application configuration with merged plugins configuration:\n" + XmlConfig.ToString());

            // Config is rebuilt so that later readers of the static property see the merged XML.
            Config = new GenericConfiguration(XmlConfig.Root);
        }
    }
}
