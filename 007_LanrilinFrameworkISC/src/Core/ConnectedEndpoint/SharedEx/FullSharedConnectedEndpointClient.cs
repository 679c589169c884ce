/*
 * Represents one logical session, named by a client path and a server path, carried over a
 * physical connection shared with other sessions. Sending and closing go through FullSharedClient,
 * which gets the owning connection manager and both paths. Status and statistics come from the
 * server endpoint that the shared client returns. Enable and the shutdown operations throw
 * NotSupportedException, and the onRead and onDisconnected callbacks are only stored here.
 */
using System;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.SharedEx
{
    /// <summary>
    /// This is a endpoint to communicate with a server endpoint
    /// The direct version use a single physical endpoint for each
    /// conversation between client and server but here 
    /// we have a singleendpoint  for many-to-many conversation between 
    /// client and server so each FullConnectedEndpoint represent a time 
    /// sliced version of the physical endpoint
    /// </summary>
    internal class FullSharedConnectedEndpointClient : IConnectedEndpoint
    {
        public string ClientPath { get; private set; }
        public string ServerPath { get; private set; }
        public event EventHandler<MessageReceivedEventArgs> MessageReceived = null;
        private FullSharedConnectionManagerClient _clientConnectionManager;
        private FullSharedClient _sharedClient;
        Action<IConnectedEndpoint> _onDisconnected = null;
        Action<IConnectedEndpoint, byte[]> _onRead = null;
        private Logger _logger;
        private string _extraData;
        /// <summary>
        /// extraData is used only in log and exception text.
        /// </summary>
        public FullSharedConnectedEndpointClient(FullSharedConnectionManagerClient clientConnectionManager, string clientPath, string serverPath, FullSharedClient sharedClient, string extraData)
        {
            _clientConnectionManager = clientConnectionManager;
            ClientPath = clientPath;
            ServerPath = serverPath;
            _sharedClient = sharedClient;
            _extraData = extraData;
            _logger = Logger.Get("ClientBridgeEndpoint");
            _logger.WriteDebug("Create bridge end point for ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
        }

        #region IConnectedEndpoint Members

        public bool Send(byte[] data)            
        {
            // Returns SendData's result; this endpoint keeps no send state of its own.
            return _sharedClient.SendData(_clientConnectionManager, ClientPath, ServerPath, data);
        }

        public bool Send(byte[] data, SendPriority priority)
        {
            return _sharedClient.SendData(_clientConnectionManager, ClientPath, ServerPath, data,priority);
        }

        public void Close()
        {
            _logger.WriteDebug("Close session ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
            // Only this session is removed from the shared client; the physical endpoint isn't
            // closed here.
            _sharedClient.RemoveSession(ClientPath, ServerPath);
        }

        /// <summary>
        /// Queue and byte figures come from the shared server endpoint, so they describe that
        /// endpoint as a whole rather than this session.
        /// </summary>
        public int WriteQueueLength
        {
            get 
            {
                // A missing server endpoint is logged as an error and reported as 0.
                var ep = _sharedClient.GetServerEndpoint();
                if (ep == null)
                {
                    _logger.WriteError("In property [WriteQueueLength] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
                    return 0;
                }
                return ep.WriteQueueLength; 
            }
        }

        public long WriteQueueSize
        {
            get 
            {
                var ep = _sharedClient.GetServerEndpoint();
                if (ep == null)
                {
                    _logger.WriteError("In property [WriteQueueSize] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
                    return 0;
                }
                return ep.WriteQueueSize; 
            }
        }

        public long BytesSent
        {
            get 
            {
                var ep = _sharedClient.GetServerEndpoint();
                if (ep == null)
                {
                    _logger.WriteError("In property [BytesSent] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
                    return 0;
                }
                return ep.BytesSent; 
            }
        }

        public long BytesReceived
        {
            get 
            {
                var ep = _sharedClient.GetServerEndpoint();
                if (ep == null)
                {
                    _logger.WriteError("In property [BytesReceived] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
                    return 0;
                }
                return ep.BytesReceived; 
            }
        }

        public bool Connected
        {
            get 
            {
                // Reports false when the shared client has no server endpoint, otherwise that
                // endpoint's Connected state.
                var ep = _sharedClient.GetServerEndpoint();
                if (ep == null)
                {
                    _logger.WriteError("In property [Connected] invalid server endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
                    return false;
                }
                else 
                    return ep.Connected;
            }
        }

        /// <summary>
        /// Enable and the shutdown methods below can't be used on a session and throw
        /// NotSupportedException.
        /// </summary>
        public void Enable()
        {
            throw new NotSupportedException();
        }

        public void BeginShutdown()
        {
            throw new NotSupportedException();
        }

        public bool CompletedShutdown()
        {
            throw new NotSupportedException();
        }

        public bool FinishShutdown()
        {
            throw new NotSupportedException();
        }

        public bool Shutdown(int waitMilliseconds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Null when the shared client has no server endpoint.
        /// </summary>
        public TCPEndpointAddress GetRemoteAddress()
        {
            var ep = _sharedClient.GetServerEndpoint();
            if (ep != null)
                return ep.GetRemoteAddress();
            else
                return null;
        }


        /// <summary>
        /// The callback is stored and returned, and nothing in this class invokes it.
        /// </summary>
        public Action<IConnectedEndpoint> onDisconnected
        {
            get { return _onDisconnected; }
            set { _onDisconnected = value; }
        }

        public Action<IConnectedEndpoint, byte[]> onRead
        {
            get { return _onRead; }
            set { _onRead = value; }
        }

        #endregion

        #region IControllable Members

        public event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;

        /// <summary>
        /// With no server endpoint available, an ISCException is thrown rather than the command
        /// being dropped.
        /// </summary>
        public void SendCommand(ControlCommand command)
        {
            var ep = _sharedClient.GetServerEndpoint();
            if (ep != null)
                ep.SendCommand(command);
            else
                throw new ISCException("No server endpoint found for clientpath [{0}] serverpath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Only logs; it neither removes the session nor touches the shared endpoint.
        /// </summary>
        public void Dispose()
        {
            _logger.WriteDebug("Disposing endpoint ClientPath [{0}] ServerPath [{1}] for service [{2}]", ClientPath, ServerPath, _extraData);
        }

        #endregion

        #region Object Overrides

        public override string ToString()
        {
            return string.Format("ClientBridgeEndpoint: ClientPath [{0}] ServerPath [{1}] Service [{2}]", ClientPath, ServerPath, _extraData);
        }

        #endregion
    }
}
