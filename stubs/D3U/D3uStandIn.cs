// Stands in for a D3U engine on 127.0.0.1: records the JSON commands it gets over TCP between STX and ETX and
// answers each by sending it back so framed; on a RabbitMQ exchange it records the UTF-16 commands published
// under "channel.2.*" and answers each under "channel.1.*", the keys the desk's ampq:// connections use.
// Run: mono D3U.exe [port [brokerHost exchange]]
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lanrilin.Magma.Common.RabbitMQ;
using Lanrilin.Magma.Common.SocketLib;
using StandIns;

namespace D3U
{
    public class D3uStandIn : IDisposable
    {
        public const int DefaultPort = 54227;
        private const char Stx = '\x02';
        private const char Etx = '\x03';

        private readonly TcpListener m_Listener;
        private AMPQConsumer m_Consumer;
        private AMPQProducer m_Producer;

        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public Action<string> Trace { get; set; } = s => { };

        public int Port => ((IPEndPoint)m_Listener.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port.</summary>
        public D3uStandIn(int port = DefaultPort)
        {
            m_Listener = StandIn.Listen(port, new PlainTextPacketBuilder(Etx.ToString(), Stx.ToString()).BuildPacket, command =>
            {
                Record(command);
                return Stx + command + Etx;
            });
        }

        /// <summary>Declares the exchange as the desk does (topic; autoDelete as its c_/p_exchangeAutoDelete).</summary>
        public void ListenOnBroker(string host, string exchange, bool autoDelete = false)
        {
            m_Producer = new AMPQProducer { HostName = host, ExchangeName = exchange, ExchangeAutoDelete = autoDelete };
            m_Producer.Start();
            m_Consumer = new AMPQConsumer { HostName = host, ExchangeName = exchange, ExchangeAutoDelete = autoDelete, BindingKeys = new[] { "channel.2.#" } };
            m_Consumer.ReceivedCallback = (payload, routingKey) =>
            {
                string command = Encoding.Unicode.GetString(payload);
                Record(command);
                m_Producer.PublishMessage(command, Encoding.Unicode, "channel.1" + routingKey.Substring("channel.2".Length));
            };
            m_Consumer.Start();
        }

        private void Record(string command)
        {
            Trace("command: " + command);
            Received.Add(command);
        }

        public void Dispose()
        {
            m_Listener.Stop();
            m_Consumer?.Dispose();
            m_Producer?.Dispose();
        }

        public static void Main(string[] args)
        {
            using (var d3u = new D3uStandIn(args.Length > 0 ? int.Parse(args[0]) : DefaultPort))
            {
                d3u.Trace = Console.WriteLine;
                if (args.Length > 2)
                    d3u.ListenOnBroker(args[1], args[2]);
                Console.WriteLine("D3U stand-in on 127.0.0.1:{0}{1}", d3u.Port, args.Length > 2 ? ", exchange " + args[2] + " on " + args[1] : "");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
