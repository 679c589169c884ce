// Stands in for a Viz Trio on 127.0.0.1: records the CRLF-ended commands it gets over TCP and answers each by
// sending it back CRLF-ended.
// Run: mono VizTrio.exe [port]
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lanrilin.Magma.Common.SocketLib;
using StandIns;

namespace VizTrio
{
    public class VizTrioStandIn : IDisposable
    {
        public const int DefaultPort = 54102;
        private const string Delimiter = "\r\n";

        private readonly TcpListener m_Listener;

        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public Action<string> Trace { get; set; } = s => { };

        public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port.</summary>
        public VizTrioStandIn(int port = DefaultPort)
        {
            m_Listener = StandIn.Listen(port, new PlainTextPacketBuilder(Delimiter).BuildPacket, command =>
            {
                Trace("command: " + command);
                Received.Add(command);
                return command + Delimiter;
            });
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        public static void Main(string[] args)
        {
            using (var trio = new VizTrioStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort))
            {
                trio.Trace = Console.WriteLine;
                Console.WriteLine("Viz Trio stand-in on 127.0.0.1:{0}", trio.Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
