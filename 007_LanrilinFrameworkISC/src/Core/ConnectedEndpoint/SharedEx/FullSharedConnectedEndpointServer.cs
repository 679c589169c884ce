/*
 * Represents one session carried over a shared server socket, identified by its pair of client
 * path and server path. It owns no socket. Sends and closes go to the shared server, and every
 * statistic or command first looks up the underlying client endpoint by the path pair, so a
 * session that has gone away is noticed on the next call. FullSharedConnectionManagerServer
 * creates one of these per opened session and passes its ExtraData as the service label. It later
 * finds the endpoint again by comparing ClientPath and ServerPath when data or a close arrives.
 * The shutdown-phase methods only log and report completion at once.
 */
#region using directives

using System;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

#endregion

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
    /// <summary>
    /// Implements a bridged endpoint: this endpoint has no physical counterpart but is the endpoint provided to any "virtual" server created on top of Shared infrastructure
    /// </summary>
    internal class FullSharedConnectedEndpointServer : IConnectedEndpoint
    {
        /// <summary>
        /// Together with ServerPath this is the key the server connection manager matches to route
        /// session data and session closes to this endpoint.
        /// </summary>
        public string ClientPath
        {
            get { return _clientPath; }
        }

        public string ServerPath
        {
            get { return _serverPath; }
        }


        /// <summary>
        /// Handed to the shared server on every send and close, together with the path pair.
        /// </summary>
        FullSharedConnectionManagerServer _serverConnectionManager;
        FullSharedServer _sharedServer;
        string _clientPath;
        string _serverPath;

        Logger _logger;

        /// <summary>
        /// Does no I/O, only stores state and logs. The manager's OnSessionOpen builds the endpoint
        /// before asking OnConnectRequest, so a denied session exists only long enough to have
        /// Close called on it.
        /// </summary>
        public FullSharedConnectedEndpointServer(FullSharedConnectionManagerServer serverConnectionManager, FullSharedServer sharedServer, string clientPath, string serverPath, string extraData)
        {
            _serverConnectionManager = serverConnectionManager;
            _sharedServer = sharedServer;
            _clientPath = clientPath;
            _serverPath = serverPath;
            _extraData = extraData;

            _logger = Logger.Get("SharedEx.ServerConnectionManager.BridgeEndpoint");

            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: create bridge end point for ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
        }

        #region IConnectedEndpoint members

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Returns the result of SendData directly; nothing is buffered or retried here.
        /// </summary>
        public bool Send(byte[] data)
        {
            return _sharedServer.SendData(_serverConnectionManager, _clientPath, _serverPath, data);
        }

        public bool Send(byte[] data, SendPriority priority)
        {
            return _sharedServer.SendData(_serverConnectionManager, _clientPath, _serverPath, data, priority);
        }

        /// <summary>
        /// Dispose performs the same close with the same arguments, so callers need only one of the
        /// two.
        /// </summary>
        public void Close()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: close endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
            _sharedServer.Close(_serverConnectionManager, _clientPath, _serverPath);
        }

        public int WriteQueueLength
        {
            get
            {
                // Looked up again on every read rather than cached, because the shared server's
                // endpoint for this path pair can disappear once the session closes.
                var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
                if (ep == null)
                {
                    _logger.WriteError("SharedEx.ServerConnectionManager.BridgeEndpoint: in property [WriteQueueLength] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
                    // An endpoint that cannot be found reads as an empty queue, with an error
                    // logged, instead of throwing; the other statistics properties follow the same
                    // rule.
                    return 0;
                }

                return ep.WriteQueueLength;
            }
        }

        public long WriteQueueSize
        {
            get
            {
                var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
                if (ep == null)
                {
                    _logger.WriteError("SharedEx.ServerConnectionManager.BridgeEndpoint: in property [WriteQueueSize] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
                    return 0;
                }

                return ep.WriteQueueSize;
            }
        }

        public long BytesSent
        {
            get
            {
                var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
                if (ep == null)
                {
                    _logger.WriteError("SharedEx.ServerConnectionManager.BridgeEndpoint: in property [BytesSent] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
                    return 0;
                }

                return ep.BytesSent;
            }
        }

        public long BytesReceived
        {
            get
            {
                var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
                if (ep == null)
                {
                    _logger.WriteError("SharedEx.ServerConnectionManager.BridgeEndpoint: in property [BytesReceived] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
                    return 0;
                }

                return ep.BytesReceived;
            }
        }

        /// <summary>
        /// Reports false, not an exception, when no client endpoint matches the path pair.
        /// </summary>
        public bool Connected
        {
            get
            {
                var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
                if (ep == null)
                {
                    _logger.WriteError("SharedEx.ServerConnectionManager.BridgeEndpoint: in property [Connected] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
                    return false;
                }

                return ep.Connected;
            }
        }






        #endregion IConnectedEndpoint members

        #region IControllable members

        public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;

        /// <summary>
        /// Unlike the properties, a missing client endpoint here raises ISCException rather than
        /// returning a default.
        /// </summary>
        public void SendCommand(ControlCommand command)
        {
            var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
            if (ep != null)
                ep.SendCommand(command);
            else
                throw new ISCException("SharedEx.ServerConnectionManager.BridgeEndpoint.SendCommand: no server endpoint found for clientpath [{0}] serverpath [{1}]", _clientPath, _serverPath);
        }

        #endregion IControllable members

        /// <summary>
        /// Has no effect beyond the debug log.
        /// </summary>
        public void Enable()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: enable endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
        }

        public void BeginShutdown()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: begin shutdown endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
        }

        /// <summary>
        /// Returns true at once, and FinishShutdown and Shutdown do the same; Shutdown's
        /// waitMilliseconds is never consulted.
        /// </summary>
        public bool CompletedShutdown()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: complete shutdown endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
            return true;
        }

        public bool FinishShutdown()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: finish shutdown endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
            return true;
        }

        public bool Shutdown(int waitMilliseconds)
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: shutdown endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
            return true;
        }

        /// <summary>
        /// Returns the remote IP address and port this endpoint is connected to
        /// </summary>
        public TCPEndpointAddress GetRemoteAddress()
        {
            // Null here means no client endpoint matched the path pair, not an unknown remote
            // address.
            var ep = _sharedServer.GetClientEndpoint(_clientPath, _serverPath);
            if (ep == null)
            {
                return null;
            }
            return ep.GetRemoteAddress();
        }

        /// <summary>
        /// Up-level action to be invoked when the endpoint will be definitively disconnected, so allowing garbage collection, etc.
        /// </summary>
        Action<IConnectedEndpoint> _onDisconnected = null;
        /// <summary>
        /// Only stores the delegate. On session close the manager's OnSessionClose calls its own
        /// disconnect callback with this endpoint.
        /// </summary>
        public Action<IConnectedEndpoint> onDisconnected
        {
            get { return _onDisconnected; }
            set { this._onDisconnected = value; }
        }

        /// <summary>
        /// Up-level action to be invoked when the manager receives some data from the underlying endpoint
        /// </summary>
        Action<IConnectedEndpoint, byte[]> _onRead = null;
        public Action<IConnectedEndpoint, byte[]> onRead
        {
            get { return _onRead; }
            set { _onRead = value; }
        }

        /// <summary>
        /// Same close as Close(), logged as disposal.
        /// </summary>
        public void Dispose()
        {
            _logger.WriteDebug("SharedEx.ServerConnectionManager.BridgeEndpoint: disposing endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
            _sharedServer.Close(_serverConnectionManager, _clientPath, _serverPath);
        }

        /// <summary>
        /// The service label from the manager's ExtraData, used only in log lines and ToString.
        /// </summary>
        private string _extraData;

        public override string ToString()
        {
            return string.Format("SharedEx.ServerConnectionManager.BridgeEndpoint: endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", _clientPath, _serverPath, _extraData);
        }
    }
}
