using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Lanrilin.Magma.Common.Gpio;
using Lanrilin.Magma.Common.Gpio.Producers;
using Lanrilin.Magma.Playout.Core.Plugins;
using Lanrilin.Tests.PlayoutCore;
using Lanrilin.Tests.PlayoutWindows;
using VizEngine;
using VizTrio;
using Xunit;

namespace Lanrilin.Tests.GpioPlugin
{
    public class GpioPluginTests
    {
        public GpioPluginTests()
        {
            LoggingFixture.Ensure();
            SampleConfig.Apply();
        }

        /// <summary>
        /// Datagrams of the configured channel on 127.0.0.1: On plays the next graphic, Off cuts, on every connected server
        /// of the desk (the engine stand-ins), through the application context and the main window's view model.
        /// </summary>
        [Fact]
        public void OnPlaysNextAndOffCutsOnTheDesksServers()
        {
            int port = ServiceGpio.GpioAdapterTests.FreePort();
            using (var viz = new VizEngineStandIn(0, 0))
            using (var trio = new VizTrioStandIn(0))
            using (var gpio = new GpioUdpBroadcaster(port, "127.0.0.1"))
            {
                var context = Desk.Start(XDocument.Parse($@"<application><GpioPlugin><Channel number=""5"" udpPort=""{port}"" /></GpioPlugin>
  <engines><engine type=""VIZ_ENGINE"" enabled=""true"" /><engine type=""VIZ_TRIO"" enabled=""true"" /></engines>
  <languages><language tag=""20"" enabled=""true"" /></languages>
  <servers><server description=""Viz"" language=""20"" engine=""VIZ_ENGINE"" connection=""tcp://127.0.0.1:{viz.Port}"" enabled=""true"" />
    <server description=""Trio"" language=""20"" engine=""VIZ_TRIO"" connection=""tcp://127.0.0.1:{trio.Port}"" enabled=""true"" /></servers></application>"));
                Desk.ReadConfig(context);
                Assert.True(SpinWait.SpinUntil(() => context.GetConnectedGraphicServers().Count() == 2, 15000), "not connected");
                Desk.Factory.RegisterAssembly(Assembly.Load("Lanrilin.Magma.PlugIns.Gpio"));
                var plugin = Desk.Factory.CreateComponent<IPlugin>("GpioPlugin");
                plugin.OnStartup();

                // The plug-in binds its port on a worker task: repeat until a command comes.
                for (var i = 0; i < 50 && viz.Received.Count == 0; i++, Thread.Sleep(100))
                    gpio.Send(new GpioMessage { channel = 5, status = GpioChannelStatus.On });
                Assert.Equal(new[] { "-1 RENDERER*STAGE CONTINUE" }, Drain(viz.Received));
                Assert.Equal(new[] { "page:take" }, Drain(trio.Received));
                gpio.Send(new GpioMessage { channel = 5, status = GpioChannelStatus.Off });
                Assert.Equal(new[] { "-1 RENDERER SET_OBJECT" }, Drain(viz.Received));
                Assert.Equal(new[] { "page:takeout" }, Drain(trio.Received));

                ((IDisposable)plugin).Dispose();
                // RemoteUdp ends after the next datagram; disabling closes the servers' sockets.
                gpio.Send(new GpioMessage { channel = 6, status = GpioChannelStatus.Off });
                foreach (var server in context.GetGraphicServers())
                    server.Enabled = false;
                Assert.True(SpinWait.SpinUntil(() => !context.GetConnectedGraphicServers().Any(), 10000), "still connected");
            }
        }

        /// <summary>The commands received, each once: up to 5 s for the first, the others while they keep coming.</summary>
        private static string[] Drain(BlockingCollection<string> received)
        {
            var all = new List<string>();
            while (received.TryTake(out var command, all.Count == 0 ? 5000 : 300))
                all.Add(command);
            return all.Distinct().ToArray();
        }
    }
}
