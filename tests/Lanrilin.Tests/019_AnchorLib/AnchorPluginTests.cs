using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using AnchorWebSocket;
using Lanrilin.Framework.Configuration;
using Lanrilin.Magma.Playout.Core;
using Lanrilin.Magma.Playout.Core.ComponentModel.Factory;
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Magma.Playout.Windows;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using Newtonsoft.Json;
using VizEngine;
using Xunit;

namespace Lanrilin.Tests.AnchorLib
{
    /// <summary>
    /// The plug-in as the desk starts and calls it: built by the factory and started, its link pointed at the stand-in,
    /// then handed each on-air command through the desk's delegate. 025's application context serves where only the
    /// configuration is read (set as the desk's start sets it); where the plug-in needs the servers, HostContext.
    /// Scripts lie under MagmaFootball\ in the working folder.
    /// </summary>
    public class AnchorPluginTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "lanrilin-anchorlib-" + Guid.NewGuid().ToString("N"));
        private readonly string m_Cwd = Environment.CurrentDirectory;
        private static readonly PropertyInfo DeskConfig = typeof(PlayoutApplicationContext).Assembly
            .GetType("Lanrilin.Magma.Playout.Windows.ApplicationLifecycle").GetProperty("Config", BindingFlags.Static | BindingFlags.NonPublic);

        public AnchorPluginTests()
        {
            LoggingFixture.Ensure();
            Directory.CreateDirectory(Path.Combine(m_Dir, "MagmaFootball", "VIZ_ENGINE-Normal", "Football"));
            Environment.CurrentDirectory = m_Dir;
        }

        private static GenericConfiguration PluginConfig(AnchorWebSocketStandIn anchor)
        {
            var xml = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app-config.Lanrilin.Magma.Playout.AnchorLib.xml"));
            xml.Root.Element("AnchorLib").Element("Connection").Value = anchor.Url;
            return new GenericConfiguration(xml.Root);
        }

        private static IPlugin Start(LifetimeComponentFactory factory, IApplicationContext context)
        {
            var resolver = new ConstantsParameterResolver();
            resolver.Set<IApplicationContext>(context);
            factory.DefaultParameterResolver = resolver;
            factory.RegisterAssembly(Assembly.Load("Lanrilin.Magma.Playout.AnchorLib"));
            var plugin = factory.DiscoverSingletons<IPlugin>().Single();
            plugin.OnStartup();
            return plugin;
        }

        [Fact]
        public void OnAirCommandGoesToAnchorWithTheTemplateScriptFoundAboveTheProject_AndTheExtensions()
        {
            File.WriteAllText(@"MagmaFootball\VIZ_ENGINE-Normal\LowerThird.normal", "main()");
            File.WriteAllText(@"MagmaFootball\VIZ_ENGINE-Normal\Football\extensions.js", "lib()");
            using (var anchor = new AnchorWebSocketStandIn(0, "magma"))
            using (var factory = new LifetimeComponentFactory())
            {
                DeskConfig.SetValue(null, PluginConfig(anchor));
                var plugin = Start(factory, new PlayoutApplicationContext());

                var send = (DelegateSendCommandToAnchor)Delegate.CreateDelegate(typeof(DelegateSendCommandToAnchor), plugin, plugin.GetType().GetMethod("SendCommandToAnchor"));
                send(new[] { "SET A <Rossi>", "{\"Name\":\"Rossi\"}" }, new Graphic { TemplateId = "LowerThird" }, "20", GraphicServer.EngineType.VIZ_ENGINE,
                    new Dictionary<string, object> { { "team", "Roma" } }, TransformTypes.Normal);

                Assert.True(anchor.Received.TryTake(out var message, 10000));
                var command = JsonConvert.DeserializeObject<GfxCommand>(message.Content);
                Assert.Equal((GfxMessageType.Command, "magma"), (message.Type, message.Workspace));
                Assert.Equal(("LowerThird", "LowerThird.normal", "team='Roma'", "{\"Name\":\"Rossi\"}"), (command.Id, command.MainScript, command.Parameters, command.Data.Single().Content));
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
            using (var factory = new LifetimeComponentFactory())
            {
                var server = GraphicServer.CreateNew("Viz", "20", GraphicServer.EngineType.VIZ_ENGINE, "tcp://127.0.0.1:" + viz.Port, true, GraphicServer.ServiceType.PROD);
                Start(factory, new HostContext(PluginConfig(anchor), server));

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
            DeskConfig.SetValue(null, null);
            Environment.CurrentDirectory = m_Cwd;
            Directory.Delete(m_Dir, true);
        }
    }
}
