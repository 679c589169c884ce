/*
 * Server-side connection manager that sits between a SmartLinkServer, which hands it session
 * endpoints with their connects, disconnects and data, and the application callbacks inherited
 * from the base manager. Start registers with the link and returns its shared addresses, and Close
 * unregisters. Each incoming endpoint is accepted, denied or deferred according to
 * OnConnectRequest. Deferred endpoints wait in deferredConns until FinishPendingConnection takes
 * them in arrival order, and their data is held in queuedData until Flush delivers it. The
 * expected call order is therefore FinishPendingConnection, then Flush with the returned endpoint.
 * While the manager is not started, every handler only logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class SmartConnectionManagerServer : SmartConnectionManager<SmartLinkServer>, IServerConnectionManager
    {
        /// <summary>
        /// The manager is keyed by its server path, and SmartLinkServer.UnregisterManager removes
        /// it from its table by this value.
        /// </summary>
        public override string Path { get { return ServerPath; } }

        /// <summary>
        /// Passed to the SmartLinkServer built in CreateSmartLink, which hands it on to the
        /// physical DirectConnectionManagerServer.
        /// </summary>
        private int maxBacklog;

        /// <summary>
        /// Asked once per incoming endpoint in HandleConnect. Accept and Deny act at once, and any
        /// other value defers the endpoint. When this is null, every endpoint is accepted.
        /// </summary>
        public Func<ConnectPendingAction> OnConnectRequest { get; set; }

        /// <summary>
        /// FIFO of deferred endpoints, guarded by locking the list itself. HandleData checks it
        /// while holding the queuedData lock, so when both locks are held, queuedData is taken
        /// first.
        /// </summary>
        private List<IConnectedEndpoint> deferredConns = new List<IConnectedEndpoint>();

        /// <summary>
        /// Questa è la memoria temporanea dove vengono tenuti i dati provenienti da un client mentre
        /// il server sta elaborando la richiesta di creazione di un nuovo sessione proveniente dallo stesso client.
        /// </summary>
        private Dictionary<IConnectedEndpoint, List<byte[]>> queuedData = new Dictionary<IConnectedEndpoint, List<byte[]>>();

        /// <summary>
        /// maxBacklog is only stored here and takes effect when CreateSmartLink builds the link.
        /// </summary>
        public SmartConnectionManagerServer(int maxBacklog, String serviceID) : base(serviceID, "ConnectionManagerServer") {
            this.maxBacklog = maxBacklog;
        }

        /// <summary>
        /// Unregisters first so the link stops routing to this manager. It then drops deferred
        /// endpoints and queued data without closing or delivering them, and runs the base disposal
        /// last.
        /// </summary>
        public override void Dispose()
        {
            Close();

            if (deferredConns != null) {
                deferredConns.Clear();
            }
            if (queuedData != null) {
                foreach (var d in queuedData.Values)
                {
                    if (d != null) d.Clear();
                }
                queuedData.Clear();
            }

            base.Dispose();
        }

        protected override SmartLinkServer CreateSmartLink(Threading.IDispatchingContext disp, TCPEndpointAddress baseAddress)
        {
            LogVerbose("Creating new SmartServer at address={0}", baseAddress);
            var conn = new SmartLinkServer(baseAddress, disp, maxBacklog);
            return conn;
        }

        /// <summary>
        /// Clearing started first makes the handlers ignore events that arrive while unregistering
        /// is in progress.
        /// </summary>
        public override void Close()
        {
			started = false;
			if (connection != null)
				connection.UnregisterManager(this);
        }

        /// <summary>
        /// On a disposed manager nothing is registered and an empty array comes back. Otherwise the
        /// link starts its physical server on its first registration and returns the listening
        /// addresses tagged with this manager's path.
        /// </summary>
        public override TCPEndpointAddress[] Start()
        {
            TCPEndpointAddress[] ep = new TCPEndpointAddress[0];
            
            if (disposed)
                LogWarning("Called start on a disposed manager, skipping");
            else
            {
                started = true;
                ep = connection.RegisterManager(this);
            }

            return ep;
        }

        /// <summary>
        /// Takes the oldest deferred endpoint. With accept true it is returned for the caller to
        /// use, without passing through the connected callback. With accept false it is closed but
        /// still returned. Null comes back when nothing is pending or the manager is not started.
        /// </summary>
        public IConnectedEndpoint FinishPendingConnection(bool accept)
        {
            IConnectedEndpoint ic = null;
			try
			{
				if (started)
				{
					lock (deferredConns) 
					{
						if (deferredConns.Count == 0) 
						{
							LogWarning("FinishPendingConnection - No pending connection to finish");
						} 
						else 
						{
                            // Index 0 is the earliest deferral, because HandleConnect appends.
                            ic = Enumerable.ElementAt<IConnectedEndpoint>(deferredConns, 0);
							deferredConns.RemoveAt(0);
						}
					}
					// The close runs after the lock is released, so deferredConns is not held
					// while the endpoint shuts down.
					if (!accept) 
					{
						if (ic != null) ic.Close();
					}
				}
				else
				{
					LogVerbose("Skipping FinishPendingConnection, the manager is not started");
				}
			}
			catch (Exception exc)
			{
				LogError(String.Format("Exception in FinishPendingConnection: {0}", exc.ToIndentedString()));
			}
			return ic;
        }
		
        /// <summary>
        /// Call this with the endpoint returned by FinishPendingConnection. It delivers held data
        /// to the read callback in arrival order and then removes the queue entry, after which
        /// HandleData passes new data straight through.
        /// </summary>
        public void Flush(IConnectedEndpoint ep)
        {
			try
			{
				if (started)
				{
					// The list is swapped for an empty one under the lock and delivered outside it;
					// HandleData keeps queuing into the empty entry, which is removed on an empty pass.
					while (true) 
					{
                        List<byte[]> qd;
						lock (queuedData) 
						{
							if (!queuedData.TryGetValue(ep, out qd) || qd.Count == 0)
							{
								queuedData.Remove(ep);
								break;
							}
							// Example: with two blocks queued, the first pass swaps them out and
							// delivers both. A block arriving meanwhile lands in the fresh list
							// and the second pass delivers it. The third pass finds the list empty
							// and removes the entry.
							queuedData[ep] = new List<byte[]>();
						}

						if (qd != null) 
						{
                            foreach (byte[] d in qd) _onRead(ep, d);
							qd.Clear();
						}
					}
				}
				else
				{
					LogVerbose("Skipping Flush, the manager is not started");
				}
			}
			catch (Exception exc)
			{
				LogError(String.Format("Exception in Flush ep={0}: {1}", (ep!=null) ? ep.ToString() : "null", exc.ToIndentedString()));
			}
        }

        /// <summary>
        /// Called by HandleData while it holds the queuedData lock.
        /// </summary>
        private bool isPendingFinish(IConnectedEndpoint ep)
        {
            lock (deferredConns)
            {
                if (deferredConns.Count == 0)
                    return false;
                return deferredConns.Contains(ep);
            }
        }

        public override void HandleConnect(IConnectedEndpoint ep)
        {
			try
			{
				LogVerbose("HandleConnect ep={0}",(ep!=null) ? ep.ToString() : "null");
				if (started)
				{
					// check if we have a connect-request-callback stored
					if (OnConnectRequest != null)
					{
						// it exists.. so request connection-status
						var action = OnConnectRequest();
						switch (action)
						{
							case ConnectPendingAction.Accept:
								if (_onConnected!=null) _onConnected(ep); else LogVerbose("Skipping HandleConnect, _onConnected is null, (the manager is disposed)");
								break;

							case ConnectPendingAction.Deny:
								// deny immediately
								ep.Close();
								break;

							// From here on, isPendingFinish finds this endpoint, so HandleData
							// queues its data.
							default:
								// defer, and postpone application ack
								lock (deferredConns)
								{
									deferredConns.Add(ep);
								}
								break;
						}
					}
					else
					{
                        if (_onConnected != null) _onConnected(ep); else LogVerbose("Skipping HandleConnect, _onConnected is null, (the manager is disposed)");
					}
				}
				else
				{
					LogVerbose("Skipping HandleConnect, the manager is not started");
				}
			}
			catch (Exception exc)
			{
				LogError(String.Format("Exception in HandleConnect: {0}", exc.ToIndentedString()));
			}
        }

        /// <summary>
        /// Notifies the application first, then forgets any deferral and discards queued data for
        /// the endpoint, so a later FinishPendingConnection or Flush cannot hand it out.
        /// </summary>
        public override void HandleDisconnect(IConnectedEndpoint ep)
        {
			try
			{
				LogVerbose("HandleDisconnect ep={0}",(ep!=null) ? ep.ToString() : "null");
				if (started)
				{
					if (_onDisconnected != null) _onDisconnected(ep); else LogVerbose("Skipping HandleDisconnect, _onDisconnected is null, (the manager is disposed)");

					if (ep!=null)
					{
						lock(deferredConns)
						{
							deferredConns.Remove(ep);
						}
						lock(queuedData)
						{ 
							List<byte[]> qd;
							if (queuedData.TryGetValue(ep, out qd)) 
							{
								qd.Clear();
								queuedData.Remove(ep);
							} 
						}

					}
				}
				else
				{
					LogVerbose("Skipping HandleDisconnect, the manager is not started");
				}
			}
			catch (Exception exc)
			{
				LogError(String.Format("Exception in HandleDisconnect: {0}", exc.ToIndentedString()));
			}
        }

        /// <summary>
        /// Data is held while the endpoint is still deferred or already has a queue entry. The
        /// entry outlives the deferral until Flush removes it, which keeps later blocks behind
        /// earlier ones.
        /// </summary>
        public override void HandleData(IConnectedEndpoint ep, byte[] data)
        {
            try
			{
				if (started)
				{
					bool queued = false;
					// the registration mechanism with the app is still pending, queue data for waiting situations
					lock (queuedData)
					{
						List<byte[]> qd = null;
						if (isPendingFinish(ep) || (ep != null && queuedData.TryGetValue(ep, out qd)))
						{
							// qd is still null when only the deferral check matched, so the entry
							// is looked up or created here.
							if (qd == null && !queuedData.TryGetValue(ep, out qd)) queuedData[ep] = (qd = new List<byte[]>());
							// ToArray stores a copy, so the sender may reuse its buffer after this
							// returns.
							qd.Add(data.ToArray());
							queued = true;
						}
					}
					if (!queued)
					{
                        if (_onRead != null) _onRead(ep, data); else LogVerbose("Skipping HandleData from ep={0}, _onRead is null, (the manager is disposed)", (ep!=null) ? ep.ToString() : "null");
					}
				}
				else
				{
					LogVerbose("Skipping HandleData from ep={0}, the manager is not started", (ep!=null) ? ep.ToString() : "null");
				}
			}
			catch (Exception exc)
			{
				LogError(String.Format("Exception in HandleData from ep={0}: {1}", (ep!=null) ? ep.ToString() : "null",exc.ToIndentedString()));
			}
        }

	}
}
