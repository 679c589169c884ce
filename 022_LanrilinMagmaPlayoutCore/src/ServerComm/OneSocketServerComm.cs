using System;
using System.ComponentModel;

using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Common.SocketLib;

namespace Lanrilin.Magma.Playout.Core.ServerComm
{
    internal class OneSocketServerComm : IServerComm
    {
        #region IServerComm Members

        #region Properties

        public ConnectionStatusType ConnectionStatus
        {
            // A plain cast, so it relies on the socket's status values matching
            // ConnectionStatusType number for number.
            get { return (ConnectionStatusType)_oneSocket.ConnectionStatus; }
        }

        public string Connection
        {
            get { return String.Format("tcp://{0}:{1}", _oneSocket.Host, _oneSocket.Port); }
            set
            {
                string[] parts = value.Substring(6).Split(':');
                _oneSocket.Host = parts[0];
                _oneSocket.Port = Int32.Parse(parts[1]);
            }
        }

        #endregion

        #region Events

        public event NotifyAsyncExceptionEventHandler AsyncException;
        public event NotifyPacketEventHandler PacketReceived;
        public event NotifyPacketEventHandler PacketSent;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Methods

        public void Connect()
        {
            _oneSocket.Connect();
        }
        public void Disconnect()
        {
            _oneSocket.Disconnect();
        }
        public void Send(string sPacket)
        {
            _oneSocket.Send(sPacket);
        }
        public void Receive()
        {
            _oneSocket.Receive();
        }

        #endregion

        #endregion

        private OneSocket _oneSocket;

        #region Public members

        /// <summary>
        ///  Build a OneSocketServerComm
        /// </summary>
        /// <param name="sConnection">Connection string of the messages (i.e. tcp://ip:port)</param>
        /// <param name="packetBuilder">Messages builer</param>
        internal OneSocketServerComm(GraphicServer.EngineType engine, string sConnection, IPacketBuilder packetBuilder)
        {
            _oneSocket = new OneSocket();
            _oneSocket.AsyncException += OneSocketAsyncException;
            _oneSocket.PacketReceived += OneSocketPacketReceived;
            _oneSocket.PacketSent += OneSocketPacketSent;
            _oneSocket.PropertyChanged += OneSocketPropertyChanged;

            Connection = sConnection;
            // MOS engines get UTF-16 (Encoding.Unicode) text and every other engine gets UTF-8.
            if (engine == GraphicServer.EngineType.MOS)
            {
                _oneSocket.TextEncoding = System.Text.Encoding.Unicode;
            }
            else
            {
                _oneSocket.TextEncoding = System.Text.Encoding.UTF8;
            }
            _oneSocket.PacketBuilder = packetBuilder;
        }
        public void Dispose()
        {
            _oneSocket.AsyncException -= OneSocketAsyncException;
            _oneSocket.PacketReceived -= OneSocketPacketReceived;
            _oneSocket.PacketSent -= OneSocketPacketSent;
            _oneSocket.PropertyChanged -= OneSocketPropertyChanged;

            _oneSocket.Dispose();
            _oneSocket = null;
        }

        #endregion        

        #region Event handlers

        /// <summary>
        /// Each handler checks for subscribers first, since invoking a null delegate would throw.
        /// </summary>
        private void OneSocketAsyncException(OneSocket sender, Exception exception)
        {
            if (AsyncException != null) { AsyncException(this, exception); }
        }
        private void OneSocketPacketReceived(OneSocket sender, string sPacket)
        {
            if (PacketReceived != null) { PacketReceived(this, sPacket); }
        }
        private void OneSocketPacketSent(OneSocket sender, string sPacket)
        {
            if (PacketSent != null) { PacketSent(this, sPacket); }
        }
        private void OneSocketPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null) { PropertyChanged(this, e); }
        }

        #endregion
    }
}
