using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Windows;

namespace Lanrilin.Tests.PlayoutWindows
{
    /// <summary>
    /// The desk's start as far as Mono runs it. ApplicationLifecycle's constructor and MainWindowViewModel's need WPF,
    /// so their steps are taken here one by one, through 025's own members, in the same order: the configuration, the
    /// real PlayoutApplicationContext and the factory from CreateFactory; the view model's context and ReadConfig.
    /// </summary>
    internal static class Desk
    {
        private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static, Instance = BindingFlags.NonPublic | BindingFlags.Instance;

        public static LifetimeComponentFactory Factory => (LifetimeComponentFactory)typeof(ApplicationLifecycle).GetProperty("Factory", Static).GetValue(null);

        public static PlayoutApplicationContext Start(XDocument xml)
        {
            Set("XmlConfig", xml);
            Set("Config", new GenericConfiguration(xml.Root));
            Set("Log", Logger.Get("Application"));
            var context = new PlayoutApplicationContext();
            Set("ApplicationContext", context);
            Set("Factory", typeof(ApplicationLifecycle).GetMethod("CreateFactory", Instance).Invoke(FormatterServices.GetUninitializedObject(typeof(ApplicationLifecycle)), null));
            return context;
        }

        /// <summary>The main window's view model up to where it needs WPF: servers, layers and channels read from the config.</summary>
        public static void ReadConfig(PlayoutApplicationContext context)
        {
            var viewModel = FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));
            typeof(MainWindowViewModel).GetField("m_appContext", Instance).SetValue(viewModel, context);
            typeof(PlayoutApplicationContext).GetProperty("MainWindowViewModel", Instance).SetValue(context, viewModel);
            typeof(MainWindowViewModel).GetMethod("ReadConfig", Instance).Invoke(viewModel, null);
        }

        public static void Set(string property, object value) => typeof(ApplicationLifecycle).GetProperty(property, Static).SetValue(null, value);
    }
}
