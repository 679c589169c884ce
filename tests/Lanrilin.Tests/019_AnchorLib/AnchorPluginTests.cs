using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using AnchorWebSocket;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Windows;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using Lanrilin.Tests.PlayoutCore;
using Lanrilin.Tests.PlayoutWindows;
using Newtonsoft.Json;
using VizEngine;
using Xunit;

namespace Lanrilin.Tests.AnchorLib
{
    /// <summary>
    /// The plug-in as the desk starts and calls it: built by the desk's factory and started, its link pointed at the
    /// stand-in, then handed each on-air command through the desk's delegate; the servers are the desk's, read from the
    /// configuration (025's Desk). Scripts lie under MagmaFootball\ in the working folder.
    /// </summary>
    public class AnchorPluginTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lanrilin-anchorlib-" + Guid.NewGuid().ToString("N"));
        private readonly string m_Cwd = Environment.CurrentDirectory;
        private PlayoutApplicationContext m_Context;

        public AnchorPluginTests()
        {
            LoggingFixture.Ensure();
            SampleConfig.Apply();
            Directory.CreateDirectory(Path.Combine(m_Dir, "MagmaFootball", "VIZ_ENGINE-Normal", "Football"));
            Environment.CurrentDirectory = m_Dir;
        }

        /// <summary>The desk started on the plug-in's config (its link pointed at the stand-in) and the given sections.</summary>
        private IPlugin Start(AnchorWebSocketStandIn anchor, params XElement[] sections)
        {
            var xml = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-config.Lanrilin.Magma.Playout.AnchorLib.xml"));
            xml.Root.Element("AnchorLib").Element("Connection").Value = anchor.Url;
            xml.Root.Add(sections);
            m_Context = Desk.Start(xml);
            Desk.ReadConfig(m_Context);
            Desk.Factory.RegisterAssembly(Assembly.Load("Lanrilin.Magma.Playout.AnchorLib"));
            var plugin = Desk.Factory.DiscoverSingletons<IPlugin>().Single();
            plugin.OnStartup();
            return plugin;
        }

        [Fact]
        public void OnAirCommandGoesToAnchorWithTheTemplateScriptFoundAboveTheProject_AndTheExtensions()
        {
            File.WriteAllText(@"MagmaFootball\VIZ_ENGINE-Normal\LowerThird.normal", "main()");
            File.WriteAllText(@"MagmaFootball\VIZ_ENGINE-Normal\Football\extensions.js", "lib()");
            using (var anchor = new AnchorWebSocketStandIn(0, "magma"))
            {
                var plugin = Start(anchor);

                var send = (DelegateSendCommandToAnchor)Delegate.CreateDelegate(typeof(DelegateSendCommandToAnchor), plugin, plugin.GetType().GetMethod("SendCommandToAnchor"));
                send(new[] { "SET A <Rossi>", "{\"Name\":\"Rossi\"}" }, new Graphic { TemplateId = "LowerThird" }, "20", GraphicServer.EngineType.VIZ_ENGINE,
                    new Dictionary<string, object> { { "team", "Roma" }, { "round", 3 } }, TransformTypes.Normal);

                Assert.True(anchor.Received.TryTake(out var message, 10000));
                var command = JsonConvert.DeserializeObject<GfxCommand>(message.Content);
                Assert.Equal((GfxMessageType.Command, "magma"), (message.Type, message.Workspace));
                Assert.Equal(("LowerThird", "LowerThird.normal", "team='Roma' round='3'", "{\"Name\":\"Rossi\"}"), (command.Id, command.MainScript, command.Parameters, command.Data.Single().Content));
                Assert.Equal(new[] { "LowerThird.normal", @"\extensions.js" }, command.Scripts.Select(s => s.FileName));
                Assert.Equal("lib()\nmain()\n", command.GetScriptsCode());
            }
        }

        [Fact]
        public void ScriptsPushedByAnchorAreSavedInTheProjectOfEachEnabledServer_NoneOutsideIt()
        {
            Directory.CreateDirectory(Path.Combine("MagmaFootball", "VIZ_ENGINE-JS", "Football"));
            using (var viz = new VizEngineStandIn(0, 0))
            using (var anchor = new AnchorWebSocketStandIn(0, "magma"))
            {
                Start(anchor, XElement.Parse(@"<engines><engine type=""VIZ_ENGINE"" enabled=""true"" /></engines>"),
                    XElement.Parse(@"<languages><language tag=""20"" enabled=""true"" /></languages>"),
                    XElement.Parse($@"<servers><server description=""Viz"" language=""20"" engine=""VIZ_ENGINE"" connection=""tcp://127.0.0.1:{viz.Port}"" enabled=""true"" /></servers>"));
                var server = m_Context.GetGraphicServers().Single();

                var command = new GfxCommand { Id = "LowerThird", MainScript = "LowerThird.js" };
                command.Scripts.Add(new GfxScript { FileName = @"..\evil.js", Content = "evil()" });
                command.Scripts.Add(new GfxScript { FileName = "LowerThird.js", Content = "main()" });
                Assert.True(SpinWait.SpinUntil(() => anchor.Connections("magma") == 1, 10000));
                anchor.Push("magma", command);

                const string saved = "MagmaFootball/VIZ_ENGINE-JS/Football/LowerThird.js";
                Assert.True(SpinWait.SpinUntil(() => File.Exists(saved) && File.ReadAllText(saved) == "main()", 10000));
                Assert.False(File.Exists("MagmaFootball/VIZ_ENGINE-JS/evil.js"));
                PlayoutCore.GraphicServerTests.Disable(server);
            }
        }

        public void Dispose()
        {
            Desk.Factory.Dispose();
            Desk.Set("Config", null);
            Environment.CurrentDirectory = m_Cwd;
            Directory.Delete(m_Dir, true);
        }
    }
}
