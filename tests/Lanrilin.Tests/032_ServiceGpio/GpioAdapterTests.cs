using System;
using System.Net;
using System.Net.Sockets;
using Lanrilin.Magma.Common.Gpio;
using Lanrilin.Magma.Common.Gpio.Devices;
using Lanrilin.Magma.Common.Gpio.Producers;
using Lanrilin.Magma.Service.Gpio;
using Xunit;

namespace Lanrilin.Tests.ServiceGpio
{
    public class GpioAdapterTests
    {
        internal static int FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// A broadcaster's datagrams reach a RemoteUdp on 127.0.0.1; the receiver wired to it as the
        /// service wires its device (GpioAdapter) forwards its own channel's changes to a broadcaster.
        /// </summary>
        [Fact]
        public void ARemoteUdpChangeOfItsChannelIsForwardedAsADatagram()
        {
            int inPort = FreePort(), outPort = FreePort();
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, outPort)) { Client = { ReceiveTimeout = 100 } })
            using (var source = new GpioUdpBroadcaster(inPort, "127.0.0.1"))
            using (var adapter = new GpioAdapter(5, new RemoteUdp(5, inPort), new GpioUdpBroadcaster(outPort, "127.0.0.1")))
            {
                adapter.Start();
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] received = null;
                // The listener binds on a worker task: repeat until it is up.
                for (var i = 0; i < 50 && received == null; i++)
                {
                    source.Send(new GpioMessage { status = GpioChannelStatus.Off, channel = 6 });
                    source.Send(new GpioMessage { status = GpioChannelStatus.On, channel = 5 });
                    try { received = listener.Receive(ref from); } catch (SocketException) { }
                }
                Assert.Equal("01-02-01-05-D9-A9-0D-F3", BitConverter.ToString(received));
                adapter.Stop();
                // RemoteUdp ends after the next datagram.
                source.Send(new GpioMessage { status = GpioChannelStatus.Off, channel = 6 });
            }
        }
    }
}
