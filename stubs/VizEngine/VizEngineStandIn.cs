// Stands in for a Viz Engine on 127.0.0.1: records the NUL-ended commands it gets over TCP and answers each by
// sending it back NUL-ended; keeps the shared-memory "key|value" pairs (NUL-ended, by UDP or TCP, the format of
// stubs/Vizrt.VizCommunication) that arrive on its second port.
// Run: mono VizEngine.exe [port [sharedMemoryPort]]
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lanrilin.Magma.Common.SocketLib;
using StandIns;

namespace VizEngine
{
    public class VizEngineStandIn : IDisposable
    {
        public const int DefaultPort = 54100;
        public const int DefaultSharedMemoryPort = 54101;

        private static readonly PlainTextPacketBuilder NulEnded = new PlainTextPacketBuilder("\0");

        private readonly TcpListener m_Commands;
        private readonly TcpListener m_SharedMemoryTcp;
        private readonly UdpClient m_SharedMemoryUdp;

        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public ConcurrentDictionary<string, string> SharedMemory { get; } = new ConcurrentDictionary<string, string>();
        public Action<string> Trace { get; set; } = s => { };

        public int Port => ((IPEndPoint)m_Commands.LocalEndpoint).Port;
        public int SharedMemoryPort => ((IPEndPoint)m_SharedMemoryTcp.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port; the shared-memory UDP port is the same number as its TCP port.</summary>
        public VizEngineStandIn(int port = DefaultPort, int sharedMemoryPort = DefaultSharedMemoryPort)
        {
            m_Commands = StandIn.Listen(port, NulEnded.BuildPacket, command =>
            {
                Trace("command: " + command);
                Received.Add(command);
                return command + "\0";
            });
            m_SharedMemoryTcp = StandIn.Listen(sharedMemoryPort, NulEnded.BuildPacket, pair => { Store(pair); return null; });
            m_SharedMemoryUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, SharedMemoryPort));
            StandIn.Run(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                    foreach (var pair in Encoding.UTF8.GetString(m_SharedMemoryUdp.Receive(ref from)).Split('\0'))
                        Store(pair);
            });
        }

        private void Store(string pair)
        {
            int bar = pair.IndexOf('|');
            if (bar < 0)
                return;
            Trace("shared memory: " + pair);
            SharedMemory[pair.Substring(0, bar)] = pair.Substring(bar + 1);
        }

        public void Dispose()
        {
            m_Commands.Stop();
            m_SharedMemoryTcp.Stop();
            m_SharedMemoryUdp.Close();
        }

        public static void Main(string[] args)
        {
            using (var engine = new VizEngineStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort,
                                                     args.Length > 1 ? int.Parse(args[1]) : DefaultSharedMemoryPort))
            {
                engine.Trace = Console.WriteLine;
                Console.WriteLine("Viz Engine stand-in on 127.0.0.1:{0}, shared memory on {1}", engine.Port, engine.SharedMemoryPort);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
