// Stands in for a Viz Trio on 127.0.0.1: records the CRLF-ended commands it gets over TCP and answers each by
// sending it back CRLF-ended.
// Run: mono VizTrio.exe [port]
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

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
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var client = m_Listener.AcceptTcpClient();
                    Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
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
                    while ((end = text.ToString().IndexOf(Delimiter, StringComparison.Ordinal)) >= 0)
                    {
                        string command = text.ToString(0, end);
                        text.Remove(0, end + Delimiter.Length);
                        // Empty lines are the client's keep-alives.
                        if (command.Length == 0)
                            continue;
                        Trace("command: " + command);
                        Received.Add(command);
                        var answer = Encoding.UTF8.GetBytes(command + Delimiter);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
        }

        /// <summary>Background thread whose end (listener stopped, peer gone) is silent.</summary>
        private static void Run(Action body)
        {
            new Thread(() => { try { body(); } catch (Exception) { } }) { IsBackground = true }.Start();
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
