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

namespace VizEngine
{
    public class VizEngineStandIn : IDisposable
    {
        public const int DefaultPort = 54100;
        public const int DefaultSharedMemoryPort = 54101;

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
            m_Commands = Listen(port, command =>
            {
                Trace("command: " + command);
                Received.Add(command);
                return command;
            });
            m_SharedMemoryTcp = Listen(sharedMemoryPort, pair => { Store(pair); return null; });
            m_SharedMemoryUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, SharedMemoryPort));
            Run(() =>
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

        /// <summary>Accepts clients; each NUL-ended packet goes to onPacket, whose answer (if any) goes back NUL-ended.</summary>
        private static TcpListener Listen(int port, Func<string, string> onPacket)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Run(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var decoder = Encoding.UTF8.GetDecoder();
                            var text = new StringBuilder();
                            var bytes = new byte[4096];
                            var chars = new char[4096];
                            int n, end;
                            while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                text.Append(chars, 0, decoder.GetChars(bytes, 0, n, chars, 0));
                                while ((end = text.ToString().IndexOf('\0')) >= 0)
                                {
                                    string packet = text.ToString(0, end);
                                    text.Remove(0, end + 1);
                                    // Empty packets are the client's keep-alives.
                                    string answer = packet.Length > 0 ? onPacket(packet) : null;
                                    if (answer != null)
                                    {
                                        var data = Encoding.UTF8.GetBytes(answer + "\0");
                                        stream.Write(data, 0, data.Length);
                                    }
                                }
                            }
                        }
                    });
                }
            });
            return listener;
        }

        /// <summary>Background thread whose end (listener stopped, peer gone) is silent.</summary>
        private static void Run(Action body)
        {
            new Thread(() => { try { body(); } catch (Exception) { } }) { IsBackground = true }.Start();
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
