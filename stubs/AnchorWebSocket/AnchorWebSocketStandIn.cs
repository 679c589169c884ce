// Stands in for the Anchor service's WebSocket link (019's WebSocketClient) on 127.0.0.1: a desk connects to
// ws://127.0.0.1:<port>/<workspace>; every GfxMessage it sends is recorded and answered with a Success message
// (Session = the connection's id), or an Error message when it cannot be read. Push hands a command to every desk
// connected to a workspace as an Execute message (the service giving out its scripts).
// Run: mono AnchorWebSocket.exe [port [workspace ...]]; then each line "<workspace> <file> ..." pushes those files as
// one command, the first file its main script.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Lanrilin.OnStage.Graphics.DataPairing.Common;
using StandIns;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AnchorWebSocket
{
    public class AnchorWebSocketStandIn : IDisposable
    {
        public const int DefaultPort = 54113;

        private readonly WebSocketServer m_Server;

        public BlockingCollection<GfxMessage> Received { get; } = new BlockingCollection<GfxMessage>();
        public Action<string> Trace { get; set; } = s => { };
        public int Port => m_Server.Port;
        public string Url => "ws://127.0.0.1:" + Port + "/";

        /// <summary>Port 0 takes a free port.</summary>
        public AnchorWebSocketStandIn(int port = DefaultPort, params string[] workspaces)
        {
            m_Server = new WebSocketServer(IPAddress.Loopback, StandIn.FreePort(port), false);
            foreach (var workspace in workspaces)
                m_Server.AddWebSocketService("/" + workspace, () => new Desk(this));
            m_Server.Start();
        }

        public int Connections(string workspace) => m_Server.WebSocketServices["/" + workspace].Sessions.Count;

        public void Push(string workspace, GfxCommand command)
        {
            m_Server.WebSocketServices["/" + workspace].Sessions.Broadcast(JsonConvert.SerializeObject(new GfxMessage
            {
                Type = GfxMessageType.Execute,
                Content = JsonConvert.SerializeObject(command),
                MessageTimeUTC = DateTime.UtcNow,
                Workspace = workspace
            }));
        }

        private class Desk : WebSocketBehavior
        {
            private readonly AnchorWebSocketStandIn m_Service;

            public Desk(AnchorWebSocketStandIn service)
            {
                m_Service = service;
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                var reply = new GfxMessage { Type = GfxMessageType.Success, MessageTimeUTC = DateTime.UtcNow };
                var response = new GfxMessageContentResponse { Session = ID };
                try
                {
                    var message = JsonConvert.DeserializeObject<GfxMessage>(e.Data);
                    if (message.Type == GfxMessageType.Command)
                        JsonConvert.DeserializeObject<GfxCommand>(message.Content);
                    reply.Workspace = message.Workspace;
                    m_Service.Trace(e.Data);
                    m_Service.Received.Add(message);
                }
                catch (Exception ex)
                {
                    reply.Type = GfxMessageType.Error;
                    response.Error = ex.Message;
                }
                reply.Content = JsonConvert.SerializeObject(response);
                Send(JsonConvert.SerializeObject(reply));
            }
        }

        public void Dispose()
        {
            m_Server.Stop();
        }

        public static void Main(string[] args)
        {
            var workspaces = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "magma" };
            using (var service = new AnchorWebSocketStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort, workspaces))
            {
                service.Trace = Console.WriteLine;
                Console.WriteLine("Anchor WebSocket stand-in on {0}, workspaces {1}", service.Url, string.Join(", ", workspaces));
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 2)
                        continue;
                    var command = new GfxCommand { Id = Path.GetFileNameWithoutExtension(words[1]), MainScript = Path.GetFileName(words[1]) };
                    command.Scripts.AddRange(words.Skip(1).Select(f => new GfxScript { FileName = Path.GetFileName(f), Content = File.ReadAllText(f) }));
                    service.Push(words[0], command);
                }
            }
        }
    }
}
