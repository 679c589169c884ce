using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Windows;
using Xunit;

namespace Lanrilin.Tests.PlayoutWindows
{
    // The desk's start as far as it runs without WPF (Mono has none): the sample app-config.xml shipped with 024 read
    // as ApplicationLifecycle and MainWindowViewModel read it. The steps that reach WPF types (the constructor, which
    // takes WPF's Application, and the plug-in config merge, which can show a message box) cannot be compiled here.
    public class DeskStartTests
    {
        [Fact]
        public void SampleConfigStartsTheLogNamesThePluginsAndTypesTheVideoDeviceParameters()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lanrilin-desk-start");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            var xml = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-config.xml"));
            xml.Descendants("filespath").Single().Value = dir + "/";
            var config = new GenericConfiguration(xml.Root);

            Logger.ReleaseAll();
            try
            {
                Logger.Create(config);
                Logger.Get("Application").WriteInfo("App version {0}", 1);
            }
            finally
            {
                Logger.ReleaseAll();
                LoggingFixture.Ensure();
            }
            var names = config.GetList("plugins/plugin").Select(p => p.Value).ToList();
            var parameters = (List<Dictionary<string, object>>)typeof(MainWindowViewModel)
                .GetMethod("ReadParameters", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { xml.Root.Element("videodevices").Element("videodevice") });

            Assert.Equal(9, names.Count);
            Assert.Contains("Lanrilin.Magma.Playout.AnchorLib", names);
            Assert.True(Directory.GetFiles(dir).Length > 0);
            var evs = Assert.Single(parameters);
            Assert.Equal(Parity.Odd, evs["parity"]);
            Assert.Equal(StopBits.One, evs["stopbits"]);
            Assert.Equal(38400, evs["speed"]);
            Assert.Equal("rec_playout", evs["typedevice"]);
        }
    }
}
