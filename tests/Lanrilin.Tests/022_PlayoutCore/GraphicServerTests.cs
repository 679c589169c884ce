using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using D3U;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Newtonsoft.Json.Linq;
using VizEngine;
using VizTrio;
using Xunit;
using static Lanrilin.Magma.Playout.Core.GraphicServers.GraphicServerCommand;

namespace Lanrilin.Tests.PlayoutCore
{
    public class GraphicServerTests
    {
        public GraphicServerTests()
        {
            LoggingFixture.Ensure();
            SampleConfig.Apply();
        }

        private static GraphicServer Connect(GraphicServer.EngineType engine, string connection)
        {
            var server = GraphicServer.CreateNew("test", "21", engine, connection, true, GraphicServer.ServiceType.PROD);
            Assert.True(SpinWait.SpinUntil(() => server.Connected, 15000), "not connected");
            return server;
        }

        /// <summary>Sends each command and returns the text the engine recorded for it.</summary>
        private static string[] SendAll(GraphicServer server, BlockingCollection<string> received, string layer, string channel, params GraphicServerCommand[] commands)
        {
            return commands.Select(command =>
            {
                server.Send(server.GetCommandString(command, layer, channel, "-1 SCENE*Lower LOAD"));
                Assert.True(received.TryTake(out string text, 5000), command + " not received");
                return text;
            }).ToArray();
        }

        /// <summary>Disabling closes the socket; a Dispose right after it would race the socket's own disconnect callback.</summary>
        internal static void Disable(GraphicServer server)
        {
            server.Enabled = false;
            Assert.True(SpinWait.SpinUntil(() => !server.Connected, 10000), "still connected");
        }

        [Fact]
        public void VizEngineGetsItsCommandsOverTcp()
        {
            using (var engine = new VizEngineStandIn(0, 0))
            {
                var server = Connect(GraphicServer.EngineType.VIZ_ENGINE, "tcp://127.0.0.1:" + engine.Port);
                Assert.Equal(new[] { "-1 RENDERER*STAGE CONTINUE", "-1 RENDERER*STAGE CONTINUE", "-1 RENDERER*BACK_LAYER SET_OBJECT",
                                     "-1 RENDERER SET_OBJECT", "-1 SCENE*Lower LOAD", "-1 RENDERER*STAGE CONTINUE", "-1 RENDERER SET_OBJECT" },
                    SendAll(server, engine.Received, null, null, Play, Continue, ClearBack, Clear, Custom, PlayNext, Cut));
                Disable(server);
            }
        }

        [Fact]
        public void OneSocketJoinsACharacterSplitAcrossTwoReads()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var got = new BlockingCollection<string>();
            using (var socket = new Lanrilin.Magma.Common.SocketLib.OneSocket { Host = "127.0.0.1", Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port,
                TextEncoding = System.Text.Encoding.UTF8, PacketBuilder = new Lanrilin.Magma.Common.SocketLib.PlainTextPacketBuilder("\n") })
            {
                socket.PacketReceived += (s, p) => got.Add(p);
                socket.Connect();
                using (var peer = listener.AcceptTcpClient())
                {
                    peer.GetStream().Write(new byte[] { 0xC3 }, 0, 1);
                    Thread.Sleep(300);
                    peer.GetStream().Write(new byte[] { 0xA9, (byte)'\n' }, 0, 2);
                    Assert.True(got.TryTake(out string packet, 5000));
                    Assert.Equal("\u00e9", packet);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void VizTrioGetsItsCommandsOverTcp()
        {
            using (var trio = new VizTrioStandIn(0))
            {
                var server = Connect(GraphicServer.EngineType.VIZ_TRIO, "tcp://127.0.0.1:" + trio.Port);
                Assert.Equal(new[] { "page:take", "page:continue", "page:takeout", "-1 SCENE*Lower LOAD", "page:take", "page:takeout" },
                    SendAll(server, trio.Received, null, null, Play, Continue, Clear, Custom, PlayNext, Cut));
                Disable(server);
            }
        }

        [Fact]
        public void D3uGetsJsonCommandsOverTcp()
        {
            using (var d3u = new D3uStandIn(0))
            {
                var server = Connect(GraphicServer.EngineType.D3U, "tcp://127.0.0.1:" + d3u.Port);
                var sent = SendAll(server, d3u.Received, "Back", "Ch2", Play, Continue, Stop, Clear, ClearAll, PlayNext, Cut)
                    .Select(json => (JObject)JObject.Parse(json)["Content"]).ToArray();
                Assert.Equal(new[] { "SceneMixIn", "SceneEvent", "SceneMixOut", "SceneClear", "SceneClear", "SceneMixIn", "SceneClear" },
                    sent.Select(c => (string)c["Command"]["Name"]));
                Assert.All(sent, c => Assert.Equal("BACK_LAYER", (string)c["LayerName"]));
                Assert.Equal(new[] { "PGM2", "PGM2", "PGM2", "PGM2", null, "PGM2", "PGM2" }, sent.Select(c => (string)c["ChannelName"]));
                Assert.Equal("animate", (string)sent[1]["Command"]["Parameters"][0]["Value"]);
                Assert.Equal(3, (int)sent[0]["Version"]);

                // Without labels the defaults of the config apply; editor commands are not for a PROD server.
                var play = (JObject)JObject.Parse(server.GetCommandString(Play))["Content"];
                Assert.Equal(new[] { "FRONT_LAYER", "PGM1" }, new[] { (string)play["LayerName"], (string)play["ChannelName"] });
                Assert.Null(server.GetCommandString(EditorPlay));
                Disable(server);
            }
        }

        [Fact]
        public void D3uGetsCommandsThroughRabbitMQ()
        {
            string exchange = "lanrilin-test-" + Guid.NewGuid().ToString("N");
            using (var d3u = new D3uStandIn(0))
            {
                d3u.ListenOnBroker("127.0.0.1", exchange, autoDelete: true);
                using (var server = Connect(GraphicServer.EngineType.D3U, $"ampq://c_host=127.0.0.1;p_host=127.0.0.1;c_exchange={exchange};p_exchange={exchange};" +
                                                                          "c_exchangeAutoDelete=true;p_exchangeAutoDelete=true"))
                {
                    string play = server.GetCommandString(Play, "Main", "Ch1");
                    server.Send(play);
                    Assert.True(d3u.Received.TryTake(out string received, 5000));
                    Assert.Equal(play, received);
                    Disable(server);
                }
            }
        }
    }
}
