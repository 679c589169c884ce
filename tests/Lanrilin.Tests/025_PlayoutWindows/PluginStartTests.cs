using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using Lanrilin.Framework.Configuration;
using Lanrilin.Magma.Common.Gpio.Receivers;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Core.Scripting;
using Xunit;

namespace Lanrilin.Tests.PlayoutWindows
{
    public class PluginStartTests
    {
        public PluginStartTests()
        {
            LoggingFixture.Ensure();
        }

        /// <summary>
        /// The desk's folder (the test's: it references the desk, which builds its plug-ins beside it) and the plug-ins of
        /// its sample app-config.xml, started as ApplicationLifecycle starts them. Mono builds no class with a WPF or
        /// WindowsFormsHost field, so the factory skips the plug-ins of 028-031 and 018's navigation (and says so in its log); every other one starts.
        /// </summary>
        [Fact]
        public void TheSampleConfigsPluginsAreLoadedByNameGetTheirConfigAndStart()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var xml = XDocument.Load("app-config.xml");
            var context = Desk.Start(xml);
            var factory = Desk.Factory;
            try
            {
                factory.RegisterFutureAssemblies();
                factory.RegisterAllAssemblies();
                var names = context.Config.GetList("plugins/plugin").Select(p => p.Value).ToList();
                factory.LoadAssemblies(names);

                // MergePluginsConfigIntoAppConfig, which Mono cannot compile (its catch shows a WPF message box), as it does it.
                foreach (XElement plugin in xml.XPathSelectElements("//plugins/plugin"))
                {
                    string pluginConfigFile = plugin.Attribute("config")?.Value;
                    if (string.IsNullOrEmpty(pluginConfigFile)) pluginConfigFile = "app-config." + plugin.Value + ".xml";
                    foreach (XElement element in XDocument.Load(pluginConfigFile).Root.Elements())
                    {
                        xml.Root.Elements(element.Name).Remove();
                        xml.Root.AddFirst(element);
                    }
                }
                Desk.Set("Config", new GenericConfiguration(xml.Root));

                var plugins = factory.DiscoverSingletons<IPlugin>().ToList();
                foreach (var plugin in plugins)
                    plugin.OnStartup();

                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => names.Contains(a.GetName().Name)))
                {
                    Type[] types;
                    try
                    {
                        types = asm.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        Assert.All(e.LoaderExceptions, l => Assert.Matches("PresentationFramework|PresentationCore|WindowsFormsIntegration", l.Message));
                        types = e.Types;
                    }
                    foreach (var type in types.Where(t => t != null && t.IsDefined(typeof(ComponentAttribute), false) && typeof(IPlugin).IsAssignableFrom(t)))
                        Assert.Contains(plugins, p => p.GetType() == type);
                }
                Assert.Equal(names.Count, AppDomain.CurrentDomain.GetAssemblies().Count(a => names.Contains(a.GetName().Name)));
                // 027 read its merged GpioPlugin section.
                Assert.NotNull(Assert.Single(plugins.OfType<IGpioReceiver>()).GetDevice());
                // The scripting extensions the main window hands its navigations (018's is one): 029's ExtensionsForWeb,
                // OnAirPanel's own, is not among them.
                var extensions = factory.GetAllComponentsTypesImplementingType<IScriptingExtension>().Select(t => t.Item2.Name).ToList();
                Assert.Contains("FootballScriptingExtension", extensions);
                Assert.DoesNotContain("ExtensionsForWeb", extensions);
            }
            finally
            {
                factory.Dispose();
            }
        }
    }
}
