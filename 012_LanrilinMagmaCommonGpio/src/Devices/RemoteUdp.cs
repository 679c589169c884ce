/*
 * Listens for GpioMessage datagrams on a UDP port and reports those addressed to its channel.
 * Start runs a background task that binds a UdpClient and blocks in Receive. Each datagram is
 * decoded with GpioMessageProtocol and raises OnGpioChannelStatusChanged. Stop cancels the shared
 * CancellationTokenSource, whose registration closes the client, and Dispose only calls Stop.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Common.Gpio.Devices
{
    public class RemoteUdp : IGpioDevice
    {
        private CancellationTokenSource _cts;


        private bool disposedValue = false; // Per rilevare chiamate ridondanti
        /// <summary>
        /// The only constructor overwrites this initializer, so the bound port always comes from
        /// the caller.
        /// </summary>
        public readonly int udpPort = 40060;

        public RemoteUdp(int channel, int udpPort)
        {
            this.udpPort = udpPort;
            Channel = channel;
        }

        public int Channel { get; set; }
        public GpioChannelStatus Status { get; private set; }
        public event EventHandler<GpioChannelStatusChangedEventArgs> OnGpioChannelStatusChanged;

        public void Start()
        {
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Passing the token to StartNew keeps the delegate from running at all if Stop comes
            // first.
            Task.Factory.StartNew(() =>
            {
                // The token is checked here and after each received datagram; cancelling also
                // closes the client, which ends a blocking Receive.
                ct.ThrowIfCancellationRequested();

                UdpClient server = null;
                // Receive overwrites this with each sender's address; the initial value only fills
                // the ref argument.
                var remoteIp = new IPEndPoint(IPAddress.Any, udpPort);


                try
                {
                    // Binding throws SocketException if the port cannot be used, and that ends the
                    // task after tracing.
                    server = new UdpClient(udpPort);
                    ct.Register(() => server.Close());
                    var readCycle = true;
                    while (readCycle)
                    {
                        var content = server.Receive(ref remoteIp);

                        // Failures for one datagram, including CRC or header errors from
                        // Deserialize, are traced and the loop keeps listening.
                        try
                        {
                            var msg = GpioMessageProtocol.Deserialize(content);

                            // Every matching datagram sets Status and raises the event, even when
                            // the status is unchanged; handlers run on the listener task's thread.
                            if (msg.channel == Channel)
                            {
                                Status = msg.status;
                                OnGpioChannelStatusChanged?.Invoke(this, new GpioChannelStatusChangedEventArgs(Channel, Status));
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.TraceError(e.ToString());
                        }

                        if (ct.IsCancellationRequested)
                        {
                            readCycle = false;
                        }
                    }
                }
                catch (SocketException e)
                {
                    Trace.TraceError(e.ToString());
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    server?.Close();
                }
            }, _cts.Token);
        }

        public void Stop()
        {
            // Repeated Stop calls, or Stop before Start, do nothing.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Non modificare questo codice. Inserire il codice di pulitura in Dispose(bool disposing) sopra.
            Dispose(true);
        }

        #endregion
    }
}
