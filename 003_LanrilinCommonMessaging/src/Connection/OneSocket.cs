/*
 * Wraps a TCP client socket with asynchronous connect, receive and disconnect, and turns incoming
 * bytes into text packets. Each read is decoded with TextEncoding into a shared StringBuilder, and
 * the IPacketBuilder cuts complete packets off its front, raising PacketReceived for each one.
 * ConnectionStatus moves through DISCONNECTED, CONNECTING, CONNECTED and DISCONNECTING; each
 * callback returns early unless the status is the one it expects, and Host, Port, PacketBuilder
 * and TextEncoding can only change while DISCONNECTED. With autoConnect, a timer fires every 2
 * seconds after a connect attempt to send the builder's keep-alive string, and it reconnects when
 * the socket is not connected.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrilin.Common.Messaging.Connection
{
    public class OneSocket : INotifyPropertyChanged
    {
        #region Enums
        public enum ConnectionStatusType { DISCONNECTED, CONNECTING, CONNECTED, DISCONNECTING };
        #endregion

        #region Fields
        private Encoding m_textEncoding = Encoding.ASCII;
        private ConnectionStatusType m_connectionStatus;
        private string m_host;
        private IPacketBuilder m_packetBuilder;
        private int m_port;
        /// <summary>
        /// Each receive reads at most 1000 bytes; a packet longer than that is assembled across
        /// several reads in m_stringBuilder.
        /// </summary>
        private readonly byte[] m_buffer = new byte[1000];
        private readonly Timer m_timerReconnect;
        private Socket m_socket;
        /// <summary>
        /// Holds decoded text that does not yet form a complete packet; it is cleared only on a new
        /// connect.
        /// </summary>
        private readonly StringBuilder m_stringBuilder = new StringBuilder();
        /// <summary>
        /// Created lazily from TextEncoding and kept across reads, so a multi-byte character split
        /// between two reads is decoded when its last byte arrives.
        /// </summary>
        private Decoder m_decoder;
        /// <summary>
        /// The callbacks are stored once in the constructor, so each Begin call reuses the same
        /// delegate instance.
        /// </summary>
        private readonly AsyncCallback m_callbackConnect;
        private readonly AsyncCallback m_callbackDisconnect;
        private readonly AsyncCallback m_callbackReceive;
        #endregion

        #region Properties
        public ConnectionStatusType ConnectionStatus
        {
            get
            {
                return m_connectionStatus;
            }
            private set
            {
                if (m_connectionStatus != value)
                {
                    m_connectionStatus = value;
                    NotifyPropertyChanged("ConnectionStatus");
                }
            }
        }

        public string Host
        {
            get
            {
                return m_host;
            }
            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                    throw new InvalidOperationException("Can't change destination host if ConnectionStatus is not DISCONNECTED.");
                m_host = value;
            }
        }

        public IPacketBuilder PacketBuilder
        {
            get
            {
                return m_packetBuilder;
            }
            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                    throw new InvalidOperationException("Can't change the packet builder if ConnectionStatus is not DISCONNECTED.");
                m_packetBuilder = value;
            }
        }

        public int Port
        {
            get
            {
                return m_port;
            }
            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                    throw new InvalidOperationException("Can't change destination port if ConnectionStatus is not DISCONNECTED.");
                m_port = value;
            }
        }

        public Encoding TextEncoding
        {
            get
            {
                return m_textEncoding;
            }
            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                    throw new InvalidOperationException("Can't change text encoding if ConnectionStatus is not DISCONNECTED.");
                m_textEncoding = value;
                // Dropping the decoder makes the next receive create one from the new encoding.
                m_decoder = null;
            }
        }
        #endregion

        #region Life cycle
        public OneSocket()
            : this(false)
        {
        }

        public OneSocket(bool autoConnect)
        {
            m_callbackConnect = CallbackConnect;
            m_callbackDisconnect = CallbackDisconnect;
            m_callbackReceive = CallbackReceive;
            // With this empty stop delimiter, BuildPacket finds the delimiter at position 0 and
            // returns an empty string, so the receive loop stops without raising PacketReceived.
            m_packetBuilder = new PlainTextPacketBuilder("");

            if (autoConnect)
                m_timerReconnect = new Timer(CallbackTimerReconnect, null, Timeout.Infinite, 0);
        }

        /// <summary>
        /// Adopts a socket opened elsewhere. The status becomes CONNECTED only if the socket is
        /// already connected, and no read is started here, so Receive must be called to begin the
        /// receive loop.
        /// </summary>
        public void Attach(Socket socket)
        {
            m_socket = socket;
            if (m_socket.Connected)
                ConnectionStatus = ConnectionStatusType.CONNECTED;
        }
        #endregion

        #region Async callbacks
        private void CallbackConnect(IAsyncResult asyncResult)
        {
            // A completion that arrives after the status has left CONNECTING is ignored.
            if (ConnectionStatus != ConnectionStatusType.CONNECTING)
                return;

            try
            {
                m_socket.EndConnect(asyncResult);
                if (m_socket.Connected)
                {
                    ConnectionStatus = ConnectionStatusType.CONNECTED;
                    // Starts the receive loop; from here each CallbackReceive posts the next read
                    // itself.
                    m_socket.BeginReceive(m_buffer, 0, m_buffer.Length, SocketFlags.None, m_callbackReceive, null);
                }
            }
            catch (Exception e)
            {
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                NotifyAsyncException(e);
            }

            // The timer is armed after success and after failure alike, so a failed attempt is
            // retried about 2 seconds later.
            if (m_timerReconnect != null)
                m_timerReconnect.Change(2000, 2000);
        }

        private void CallbackDisconnect(IAsyncResult asyncResult)
        {
            if (ConnectionStatus != ConnectionStatusType.DISCONNECTING)
                return;

            try
            {
                m_socket.EndDisconnect(asyncResult);
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                m_socket.Close();
                m_socket = null;

                // Stopping the timer keeps an intentional disconnect from being undone by the
                // reconnect logic.
                if (m_timerReconnect != null)
                    m_timerReconnect.Change(Timeout.Infinite, 0);
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        private void CallbackReceive(IAsyncResult asyncResult)
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
                return;

            try
            {
                int bytesReceived = m_socket.EndReceive(asyncResult);
                // A read of zero bytes means the peer closed the connection, so the status goes to
                // DISCONNECTED and the loop ends without posting another read.
                if (bytesReceived > 0)
                {
                    if (m_decoder == null)
                        m_decoder = TextEncoding.GetDecoder();
                    // Sizing the array with the same stateful decoder keeps the count in step with
                    // what GetChars will emit for this read.
                    char[] chars = new char[m_decoder.GetCharCount(m_buffer, 0, bytesReceived)];
                    int charCount = m_decoder.GetChars(m_buffer, 0, bytesReceived, chars, 0);
                    m_stringBuilder.Append(chars, 0, charCount);
                    // Drains every complete packet now in the buffer; text after the last
                    // delimiter stays for the next read.
                    while (true)
                    {
                        string packet = PacketBuilder.BuildPacket(m_stringBuilder);
                        if (string.IsNullOrEmpty(packet))
                            break;
                        NotifyPacketReceived(packet);
                    }

                    //Torniamo in modalità ascolto.
                    m_socket.BeginReceive(m_buffer, 0, m_buffer.Length, SocketFlags.None, m_callbackReceive, null);
                }
                else
                {
                    ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                    m_socket.Close();
                }
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        private void CallbackTimerReconnect(object state)
        {
            try
            {
                if (ConnectionStatus == ConnectionStatusType.CONNECTED)
                {
                    try
                    {
                        // Keep-alive send failures are swallowed so the reconnect check below
                        // still runs.
                        byte[] buf = TextEncoding.GetBytes(PacketBuilder.GetKeepAliveString());
                        m_socket.Send(buf, buf.Length, SocketFlags.None);
                    }
                    catch { }
                }
                // Reconnects only when no attempt is in progress and the socket reports it is not
                // connected.
                if (ConnectionStatus != ConnectionStatusType.CONNECTING && !m_socket.Connected)
                    DoConnect();
            }
            catch (Exception e)
            {
                // Any failure here, including one thrown by DoConnect, leaves the status
                // DISCONNECTED and is reported through AsyncException.
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                NotifyAsyncException(e);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Only starts the attempt; success or failure arrives later through CallbackConnect, a
        /// ConnectionStatus change and possibly AsyncException.
        /// </summary>
        public void Connect()
        {
            if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                throw new InvalidOperationException("ConnectionStatus is already CONNECTING or CONNECTED.");

            DoConnect();
        }

        /// <summary>
        /// The status is set to DISCONNECTING before BeginDisconnect so that CallbackDisconnect
        /// passes its check. The end delegate given to FromAsync is empty because
        /// CallbackDisconnect already calls EndDisconnect, and the task completes when the
        /// disconnect operation does.
        /// </summary>
        public async Task Disconnect()
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");

            ConnectionStatus = ConnectionStatusType.DISCONNECTING;

            await Task.Factory.FromAsync(m_socket.BeginDisconnect(false, m_callbackDisconnect, null), ayncResult => { });
        }

        /// <summary>
        /// Stops the timer and releases the current socket if there is one.
        /// </summary>
        public void Dispose()
        {
            if (m_timerReconnect != null)
                m_timerReconnect.Dispose();
            if (m_socket != null)
                m_socket.Dispose();
        }

        /// <summary>
        /// Clears leftover text and decoder state so data from an earlier connection cannot join a
        /// packet on the new one. A new IPv4 TCP socket is created for each attempt.
        /// </summary>
        private void DoConnect()
        {
            ConnectionStatus = ConnectionStatusType.CONNECTING;
            m_stringBuilder.Clear();
            m_decoder = null;

            m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                Blocking = false
            };
            m_socket.BeginConnect(Host, Port, m_callbackConnect, null);
        }

        /// <summary>
        /// Callbacks run on I/O or timer threads and cannot throw to a caller, so their exceptions
        /// are delivered through this event on that thread.
        /// </summary>
        private void NotifyAsyncException(Exception exception)
        {
            AsyncException?.Invoke(this, exception);
        }

        /// <summary>
        /// Raised on the receive callback's thread, once per packet and in arrival order.
        /// </summary>
        private void NotifyPacketReceived(string packet)
        {
            PacketReceived?.Invoke(this, packet);
        }

        private void NotifyPacketSent(string packet)
        {
            PacketSent?.Invoke(this, packet);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts the receive loop for a socket given to Attach; after Connect, CallbackConnect has
        /// already started one.
        /// </summary>
        public void Receive()
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");

            m_socket.BeginReceive(m_buffer, 0, m_buffer.Length, SocketFlags.None, m_callbackReceive, null);
        }

        public int Send(string packet)
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");

            //Do this here because subscribers can access 'packet' too.
            NotifyPacketSent(packet);
            packet = packet.Replace('\uE000', '\0');
            byte[] data = TextEncoding.GetBytes(packet);
            return m_socket.Send(data, 0, data.Length, SocketFlags.None);
        }

        public int SendLineByLine(string packet, int delay = 10)
        {
            int buf = 0;
            packet = packet.Replace('\uE000', '\0');
            string[] lines = packet.Split(new[] { '\0' });
            foreach (string l in lines)
            {
                string newPacket = l + '\0';
                if (ConnectionStatus != ConnectionStatusType.CONNECTED)
                    throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");
                NotifyPacketSent(newPacket);
                byte[] data = TextEncoding.GetBytes(newPacket);
                buf += m_socket.Send(data, 0, data.Length, SocketFlags.None);
                Thread.Sleep(delay);
            }
            return buf;
        }
        #endregion

        #region Events
        /// <summary>
        /// Carries exceptions caught inside async callbacks, since those have no caller to throw
        /// to.
        /// </summary>
        public delegate void NotifyAsyncExceptionEventHandler(OneSocket sender, Exception exception);
        public event NotifyAsyncExceptionEventHandler AsyncException;

        public delegate void NotifyPacketEventHandler(OneSocket sender, string packet);
        public event NotifyPacketEventHandler PacketReceived;

        /// <summary>
        /// Raised before the data is written and once per piece in SendLineByLine.
        /// </summary>
        public event NotifyPacketEventHandler PacketSent;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
