/*
 * Wraps one TCP client socket that connects asynchronously, raises an event for each packet cut
 * from the received text, and reconnects on its own. Connect or the reconnect timer calls
 * DoConnect, whose completion in CallbackConnect starts a receive loop. Each CallbackReceive
 * decodes bytes into a shared StringBuilder and hands it to the IPacketBuilder until no whole
 * packet remains. A 2-second timer, started after each connect attempt or by Attach, sends the
 * builder's keep-alive text while connected and starts a new connection whenever the socket is
 * gone or not connected. Each callback compares its state with the current socket and status, so
 * completions from a replaced socket are ignored.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.ComponentModel;

namespace Lanrilin.Magma.Common.SocketLib
{
    public class OneSocket : INotifyPropertyChanged, IDisposable
    {
        private Encoding m_textEncoding = Encoding.ASCII;
        private ConnectionStatusType m_connectionStatus;
        private string m_host;
        private IPacketBuilder m_packetBuilder;
        private int m_port;

        /// <summary>
        /// Host, Port, PacketBuilder and TextEncoding can be set, and Connect called, only while
        /// the status is DISCONNECTED.
        /// </summary>
        public enum ConnectionStatusType
        {
            DISCONNECTED,
            CONNECTING,
            CONNECTED,
            DISCONNECTING,
        }

        public ConnectionStatusType ConnectionStatus
        {
            get
            {
                return m_connectionStatus;
            }
            // Raises PropertyChanged only on an actual change; it is called from socket and timer
            // callbacks, so handlers can run on those threads.
            private set
            {
                if (m_connectionStatus != value)
                {
                    m_connectionStatus = value;
                    NotifyPropertyChanged("ConnectionStatus");
                }
            }
        }

        // PRIVATE USE ONLY
        private Timer m_timerReconnect;
        /// <summary>
        /// Period in milliseconds of the keep-alive and reconnect timer, also used as its first
        /// delay.
        /// </summary>
        private const int TIMER_RECONNECT_PERIOD = 2000;

        public string Host
        {
            get
            {
                return m_host;
            }

            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                {
                    throw new InvalidOperationException("Can't change destination host if ConnectionStatus is not DISCONNECTED.");
                }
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
                {
                    throw new InvalidOperationException("Can't change the packet builder if ConnectionStatus is not DISCONNECTED.");
                }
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
                {
                    throw new InvalidOperationException("Can't change destination port if ConnectionStatus is not DISCONNECTED.");
                }
                m_port = value;
            }
        }

        private Socket m_socket;

        private const int BUFFER_SIZE = 1024 * 1024;
        /// <summary>
        /// The same 1 MiB buffer is passed to every BeginReceive, and CallbackReceive reads it
        /// before posting the next receive.
        /// </summary>
        private byte[] m_buffer = new byte[BUFFER_SIZE];

        /// <summary>
        /// Holds decoded text that has not yet been cut into packets, so a partial packet carries
        /// over from one read to the next; DoConnect clears it.
        /// </summary>
        private StringBuilder m_stringBuilder = new StringBuilder();
        /// <summary>
        /// A stateful decoder keeps an incomplete byte sequence from one read for the next; null
        /// means it is built from TextEncoding on the next read.
        /// </summary>
        private Decoder m_decoder;

        /// <summary>
        /// Created once in the constructor and reused for every Begin call.
        /// </summary>
        private AsyncCallback m_callbackConnect;
        private AsyncCallback m_callbackDisconnect;
        private AsyncCallback m_callbackReceive;
        private AsyncCallback m_callbackSend;

        public Encoding TextEncoding
        {
            get
            {
                return m_textEncoding;
            }

            set
            {
                if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
                {
                    throw new InvalidOperationException("Can't change text encoding if ConnectionStatus is not DISCONNECTED.");
                }
                m_textEncoding = value;
                // Dropping the decoder makes the next read build one from the new encoding.
                m_decoder = null;
            }
        }

        public delegate void NotifyAsyncExceptionEventHandler(OneSocket sender, Exception exception);
        public delegate void NotifyPacketEventHandler(OneSocket sender, string packet);

        public event NotifyAsyncExceptionEventHandler AsyncException;
        public event NotifyPacketEventHandler PacketReceived;
        public event NotifyPacketEventHandler PacketSent;
        public event PropertyChangedEventHandler PropertyChanged;


        public OneSocket()
        {
            // initialize callback
            m_callbackConnect = CallbackConnect;
            m_callbackDisconnect = CallbackDisconnect;
            m_callbackReceive = CallbackReceive;
            m_callbackSend = CallbackSend;

            // initialize keepalive timer
            m_timerReconnect = new Timer(CallbackTimerReconnect, null, Timeout.Infinite, 0);
        }

        /// <summary>
        /// The result arrives later through CallbackConnect, and connect failures are reported
        /// through AsyncException instead of being thrown.
        /// </summary>
        public void Connect()
        {
            if (ConnectionStatus != ConnectionStatusType.DISCONNECTED)
            {
                throw new InvalidOperationException("ConnectionStatus is already CONNECTING or CONNECTED.");
            }

            DoConnect();
        }

        public void Disconnect()
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED && ConnectionStatus != ConnectionStatusType.CONNECTING)
            {
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED or CONNECTING.");
            }
            // While CONNECTING there is no connection to close gracefully, so stopping the timer
            // keeps it from starting another attempt, and the socket is closed at once.
            if (ConnectionStatus == ConnectionStatusType.CONNECTING)
            { // close just timerReconnect
                m_timerReconnect.Change(Timeout.Infinite, 0);
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                DisposeSocket();
                return;
            }
            try
            {
                // The status becomes DISCONNECTING before the call so that CallbackDisconnect
                // accepts the completion; the timer keeps running until then.
                ConnectionStatus = ConnectionStatusType.DISCONNECTING;
                m_socket?.BeginDisconnect(false, m_callbackDisconnect, m_socket);
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        /// <summary>
        /// Adopts a socket connected elsewhere. A connected socket moves the status to CONNECTED
        /// and starts the timer, but no read is posted, so the caller must call Receive. A socket
        /// that is not connected leaves the status unchanged.
        /// </summary>
        public void Attach(Socket socket)
        {
            m_socket = socket;
            if (m_socket.Connected)
            {
                ConnectionStatus = ConnectionStatusType.CONNECTED;
                m_timerReconnect.Change(TIMER_RECONNECT_PERIOD, TIMER_RECONNECT_PERIOD);
            }
        }

        public void Send(string packet)
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
            {
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");
            }

            // Listeners see the text before U+E000 is turned into NUL and before any bytes go out;
            // a failure to start the send is reported through AsyncException, not thrown.
            NotifyPacketSent(packet);
            packet = packet.Replace((char)0xE000, '\x0');

            try
            {
                byte[] packetBytes = TextEncoding.GetBytes(packet);
                m_socket.BeginSend(packetBytes, 0, packetBytes.Length, SocketFlags.None, m_callbackSend, m_socket);
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        public void Receive()
        {
            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
            {
                throw new InvalidOperationException("ConnectionStatus is not CONNECTED.");
            }

            try
            {
                m_socket.BeginReceive(m_buffer, 0, BUFFER_SIZE, SocketFlags.None, m_callbackReceive, m_socket);
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }


        public void Dispose()
        {
            // Disposing the timer first stops further ticks; the socket is then shut down and
            // closed.
            m_timerReconnect.Dispose();
            DisposeSocket();
        }

        private void CallbackConnect(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != m_socket)
            { // callback returned by an old socket
                return;
            }

            if (ConnectionStatus != ConnectionStatusType.CONNECTING)
            { // callback returned by an old status
                return;
            }

            try
            {
                m_socket.EndConnect(asyncResult);
                // On success, reading starts right away; if EndConnect throws, the status falls
                // back to DISCONNECTED.
                if (m_socket.Connected)
                {
                    ConnectionStatus = ConnectionStatusType.CONNECTED;
                    m_socket.BeginReceive(m_buffer, 0, BUFFER_SIZE, SocketFlags.None, m_callbackReceive, m_socket);
                }
            }
            catch (Exception e)
            {
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                NotifyAsyncException(e);
            }
            // The timer is started after a failure as well, so the attempt is retried: 2000 ms
            // later the tick finds a socket that is not connected and calls DoConnect again.
            m_timerReconnect.Change(TIMER_RECONNECT_PERIOD, TIMER_RECONNECT_PERIOD);
        }

        private void CallbackDisconnect(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != m_socket)
            { // callback returned by an old socket
                return;
            }

            if (ConnectionStatus != ConnectionStatusType.DISCONNECTING)
            { // callback returned by an old status
                return;
            }

            try
            {
                m_socket.EndDisconnect(asyncResult);
                // Stopping the timer before going DISCONNECTED keeps it from reconnecting after a
                // requested disconnect.
                m_timerReconnect.Change(Timeout.Infinite, 0);
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                DisposeSocket();
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        private void CallbackReceive(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != m_socket)
            { // callback returned by an old socket
                return;
            }

            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
            { // callback returned by an old status
                return;
            }

            try
            {
                if (m_socket == null)
                {
                    return;
                }

                // EndReceive returns 0 when the peer has closed the connection; the else branch
                // below handles that case.
                int receivedBytes = m_socket.EndReceive(asyncResult);
                if (receivedBytes > 0)
                {
                    if (m_decoder == null)
                        m_decoder = m_textEncoding.GetDecoder();
                    // GetCharCount sizes the array, and the count returned by GetChars bounds the
                    // resulting string.
                    char[] chars = new char[m_decoder.GetCharCount(m_buffer, 0, receivedBytes)];
                    string text = new string(chars, 0, m_decoder.GetChars(m_buffer, 0, receivedBytes, chars, 0));

                    m_stringBuilder.Append(text);
                    // Cuts as many packets as the buffer holds, at most 1000 per read, and raises
                    // PacketReceived for each. The loop stops when the buffer is empty or the
                    // builder returns null or an empty string, and what is left waits for the next
                    // read. Example with PlainTextPacketBuilder("\n") and "a\nb\nc": packets "a"
                    // and "b" are raised, and "c" stays buffered.
                    for (int nTimes = 0; nTimes < 1000; nTimes++)
                    {
                        if (m_stringBuilder.Length == 0)
                        { // a keep alive 
                            break;
                        }

                        string packet = PacketBuilder.BuildPacket(m_stringBuilder);
                        if (string.IsNullOrEmpty(packet))
                        {
                            // When this read held only the keep-alive text, the whole buffer is
                            // cleared, including any partial packet left from earlier reads.
                            if (text == PacketBuilder.GetKeepAliveString())
                            {
                                m_stringBuilder.Length = 0;
                            }
                            break; // packet is not yet complete
                        }

                        if (nTimes == 1000)
                        {
                            NotifyAsyncException(new Exception("OneSocket.CallbackReceive nTimes = 1000"));
                        }

                        NotifyPacketReceived(packet);
                    }
                }
                else
                {
                    // The status goes to CONNECTING without raising an error; because the socket
                    // is now gone, the running timer calls DoConnect on its next tick.
                    ConnectionStatus = ConnectionStatusType.CONNECTING;
                    DisposeSocket();
                    return;
                }
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }

            // try to continue receiving only if socket exists and is connected
            try
            {
                // If the socket was closed meanwhile, no read is posted; if posting one fails, the
                // socket is closed so the next timer tick reconnects.
                if (m_socket != null && m_socket.Connected)
                {
                    m_socket.BeginReceive(m_buffer, 0, BUFFER_SIZE, SocketFlags.None, m_callbackReceive, m_socket);
                }
            }
            catch (Exception e)
            {
                DisposeSocket();
                NotifyAsyncException(e);
            }
        }

        private void CallbackSend(IAsyncResult asyncResult)
        {
            if (asyncResult.AsyncState != m_socket)
            { // callback returned by an old socket
                return;
            }

            if (ConnectionStatus != ConnectionStatusType.CONNECTED)
            { // callback returned by an old status
                return;
            }

            try
            {
                m_socket.EndSend(asyncResult);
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
                        // The keep-alive is sent synchronously on the timer thread, and any
                        // failure is ignored; a broken connection then shows up in the Connected
                        // check below or as a later zero-byte read.
                        byte[] pingBytes = TextEncoding.GetBytes(PacketBuilder.GetKeepAliveString());
                        if(m_socket != null)
                            m_socket.Send(pingBytes, pingBytes.Length, SocketFlags.None);
                    }
                    catch (Exception)
                    {
                    }
                }
                // This covers a failed connect, whose socket stays non-null but unconnected, and a
                // socket closed after a zero-byte read; a connect still pending at a tick is also
                // abandoned and restarted.
                if(m_socket == null || !m_socket.Connected)
                {
                    DoConnect();
                }
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        private void DisposeSocket()
        {
            // Taken out once, so a receive callback and Dispose never close the same socket twice.
            Socket socket = Interlocked.Exchange(ref m_socket, null);
            if (socket != null)
            {
                // Shutdown and Disconnect are attempted only on a connected socket, while Close
                // runs in every case.
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(false);
                }
                socket.Close();
            }
        }

        private void DoConnect()
        {
            // Clearing the buffer, releasing its storage with Capacity 0 and dropping the decoder
            // keep text from the previous connection out of the new one's packets.
            ConnectionStatus = ConnectionStatusType.CONNECTING;
            m_stringBuilder.Length = 0;
            m_stringBuilder.Capacity = 0;
            m_decoder = null;

            try
            {
                // The new socket is passed as the async state, so callbacks still pending on the
                // old one fail the AsyncState check; if an exception occurs here it is reported
                // and the status stays CONNECTING, leaving any retry to the timer if it is
                // running.
                DisposeSocket();
                m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                m_socket.Blocking = false;
                m_socket.BeginConnect(Host, Port, m_callbackConnect, m_socket);
            }
            catch (Exception e)
            {
                NotifyAsyncException(e);
            }
        }

        // exception notifier
        private void NotifyAsyncException(Exception exception)
        {
            AsyncException?.Invoke(this, exception);
        }

        // packet notifier
        private void NotifyPacketReceived(string packet)
        {
            PacketReceived?.Invoke(this, packet);
        }

        private void NotifyPacketSent(string packet)
        {
            PacketSent?.Invoke(this, packet);
        }

        // data notifier
        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }
    }
}
