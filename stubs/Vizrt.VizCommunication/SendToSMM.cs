// Stands in for Vizrt.VizCommunication's SendToSMM (vendor SDK, not served): sends key/value pairs to the shared
// memory map of the engines registered over UDP or TCP. The wire format is this stand-in's own, the one the
// Viz Engine stand-in (stubs/VizEngine) reads: "key|value" ended by NUL, one datagram or one TCP write per pair.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Vizrt.VizCommunication
{
    public class SendToSMM
    {
        /// <summary>Shared-memory port of the Viz Engine stand-in when none is given.</summary>
        public const int DefaultPort = 54101;

        private readonly Dictionary<string, UdpClient> m_UdpHosts = new Dictionary<string, UdpClient>();
        private readonly Dictionary<string, TcpClient> m_TcpHosts = new Dictionary<string, TcpClient>();

        /// <summary>commPort is the local port the pairs are sent from (0: any).</summary>
        public void AddUdpHost(string host, int port = DefaultPort, int commPort = 0)
        {
            var udp = new UdpClient(commPort);
            udp.Connect(host, port);
            lock (this) m_UdpHosts.Add(host, udp);
        }

        public void AddTcpHost(string host, int port = DefaultPort, int commPort = 0)
        {
            var tcp = new TcpClient(new IPEndPoint(IPAddress.Any, commPort));
            tcp.Connect(host, port);
            lock (this) m_TcpHosts.Add(host, tcp);
        }

        public void RemoveUdpHost(string host)
        {
            lock (this)
                if (m_UdpHosts.TryGetValue(host, out var udp))
                {
                    m_UdpHosts.Remove(host);
                    udp.Close();
                }
        }

        public void RemoveTcpHost(string host)
        {
            lock (this)
                if (m_TcpHosts.TryGetValue(host, out var tcp))
                {
                    m_TcpHosts.Remove(host);
                    tcp.Close();
                }
        }

        public void Send(string key, string value)
        {
            byte[] data = Encoding.UTF8.GetBytes(key + "|" + value + "\0");
            lock (this)
            {
                foreach (var udp in m_UdpHosts.Values)
                    udp.Send(data, data.Length);
                foreach (var tcp in m_TcpHosts.Values)
                    tcp.GetStream().Write(data, 0, data.Length);
            }
        }

        public void Cleanup()
        {
            lock (this)
            {
                foreach (var host in new List<string>(m_UdpHosts.Keys))
                    RemoveUdpHost(host);
                foreach (var host in new List<string>(m_TcpHosts.Keys))
                    RemoveTcpHost(host);
            }
        }
    }
}
