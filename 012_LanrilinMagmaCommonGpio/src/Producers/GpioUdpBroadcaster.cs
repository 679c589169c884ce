/*
 * Sends GpioMessage values as UDP datagrams to one fixed address and port; by default that is the
 * limited broadcast address. Send and BroadcastData(GpioMessage) serialize through
 * GpioMessageProtocol and share the byte overload. That overload writes through one UdpClient,
 * which the constructor creates and Dispose closes.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Lanrilin.Magma.Common.Gpio.Producers
{
    public class GpioUdpBroadcaster : IGpioProducer
    {
        private UdpClient _client;
        private IPEndPoint _endpoint;

        private int _udpPort = 40060;
        private string _udpAddress = "255.255.255.255";

        public GpioUdpBroadcaster(int udpPort, string udpAddress)
        {
            _udpPort = udpPort;
            _udpAddress = udpAddress;
            // IPAddress.Parse throws FormatException on a malformed address, so a bad argument
            // fails construction.
            _endpoint = new IPEndPoint(IPAddress.Parse(_udpAddress), _udpPort);
            _client = new UdpClient();
            // Without this, the socket refuses to send to a broadcast address such as
            // 255.255.255.255.
            _client.EnableBroadcast = true;
        }

        public void BroadcastData(GpioMessage datagram)
        {
            BroadcastData(GpioMessageProtocol.Serialize(datagram));
        }

        public void BroadcastData(byte[] data)
        {
            // Each call sends one datagram; after Dispose, the closed client throws
            // ObjectDisposedException.
            _client.Send(data, data.Length, _endpoint);
        }

        public void Send(GpioMessage message)
        {
            BroadcastData(message);
        }

        #region IDisposable Support

        private bool disposedValue = false; // Per rilevare chiamate ridondanti

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (_client != null)
                    {
                        _client.Close();
                        _client.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Non modificare questo codice. Inserire il codice di pulitura in Dispose(bool disposing) sopra.
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
