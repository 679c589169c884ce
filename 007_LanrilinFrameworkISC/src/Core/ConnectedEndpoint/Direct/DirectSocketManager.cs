/*
 * Watches registered sockets for readiness and forwards each event to the socket's
 * NotificationTarget. Get returns one manager per dispatching context, creating it on first use.
 * The constructor starts two polling threads, one for targets whose IsServerSock is true and one
 * for the rest. Each loop snapshots the socket-to-target map under a reader lock, waits in
 * Socket.Select, and passes the ready lists to SocketEventHandler, which handles write, read and
 * error readiness in that order. RegisterSocket and DeregisterSocket change the map under the
 * writer lock, and Dispose stops both loops before closing targets still open.
 */
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct
{
    /// <summary>
    /// Socket/Connection Manager for direct connection
    /// Manage only one thread for all sockets so it can be used
    /// to manage many direct connections
    /// 
    /// Does not close socket, but signal Closed state to NotificationTarget
    /// </summary>
    public class DirectSocketManager : IDisposable
    {
        #region Public Static interface (Singleton)
        /// <summary>
        /// Guarded by locking this dictionary object itself, for both lookup and insertion.
        /// </summary>
        private static Dictionary<IDispatchingContext, DirectSocketManager> SockMgrMap = new Dictionary<IDispatchingContext, DirectSocketManager>();
        /// <summary>
        /// Read by both polling loops and before each socket in SocketEventHandler. Once set, each
        /// loop returns at its next check: at most about one Select timeout or sleep later, plus
        /// any handler pass in progress.
        /// </summary>
        private bool disposing = false;

        /// <summary>
        /// Creation happens inside the lock, so concurrent calls with the same context get the same
        /// instance and start only one pair of polling threads for it.
        /// </summary>
        public static DirectSocketManager Get(IDispatchingContext disp)
        {
            lock (SockMgrMap)
            {
                DirectSocketManager snm;
                if (!SockMgrMap.TryGetValue(disp, out snm))
                    SockMgrMap[disp] = snm = new DirectSocketManager(disp);

                return snm;
            }
        }

        #endregion
        #region Initialization / Finalization

        /// <summary>
        /// Field initializers run before this body, so smap, its lock and both read buffers already
        /// exist when the threads start. Neither thread sets IsBackground, so both keep the process
        /// alive until Dispose ends their loops.
        /// </summary>
        public DirectSocketManager(IDispatchingContext dispCtx)
        {
            this.logger = Logger.Get("TCP.SocketManager");

            this.clientSocketsCheckThread = new Thread(() =>
            {
                SocketSignaller((sn) => !sn.IsServerSock, clientSocketsReadBuffer);
            });
            clientSocketsCheckThread.Name = "clientSocketsCheckThread";
            clientSocketsCheckThread.Start();
            
            this.serverSocketsCheckThread = new Thread(() =>
            {
                SocketSignaller((sn) => sn.IsServerSock, this.serverSocketsReadBuffer);
            });
            serverSocketsCheckThread.Name = "serverSocketsCheckThread";
            serverSocketsCheckThread.Start();

            ISCContext.AddDisposable(this);
        }

        /// <summary>
        /// Sets the flag first so both loops see it, then waits for each thread to finish its
        /// current pass. Targets are copied under the read lock and closed only after it is
        /// released. A Close that calls DeregisterSocket needs the write lock, which a thread still
        /// holding the read lock cannot take under this lock's recursion policy.
        /// </summary>
        public void Dispose()
        {
            disposing = true;

            if (clientSocketsCheckThread != null && clientSocketsCheckThread.IsAlive)
                clientSocketsCheckThread.Join();

            if (serverSocketsCheckThread != null && serverSocketsCheckThread.IsAlive)
                serverSocketsCheckThread.Join();

            NotificationTarget[] sns = null;
            smapLocker.EnterReadLock();
            try
            {
                sns = smap.Values.ToArray();
            }
            finally
            { smapLocker.ExitReadLock(); }
            foreach (var t in sns)
                if (!t.Closed)
                    t.Close();
        }
        #endregion
        #region Socket Management

        private Logger logger;

        /// <summary>
        /// Keyed by the target's socket, which must not be null. Registering the same socket again
        /// replaces its previous target. The matching polling thread picks the socket up on its
        /// next snapshot.
        /// </summary>
        public void RegisterSocket(NotificationTarget snt)
        {
            this.logger.WriteDebug("SocketManager - RegisterSocket {0}", SocketHelper.GetSocketDescription(snt.Sock));
            smapLocker.EnterWriteLock();
            try
            {
                smap[snt.Sock] = snt;
            }
            finally
            { smapLocker.ExitWriteLock(); }
        }

        /// <summary>
        /// A target whose Sock is already null is skipped, since there is no key to look up. Any
        /// entry it had is excluded from every snapshot, because snapshots require a non-null Sock.
        /// </summary>
        public void DeregisterSocket(NotificationTarget snt)
        {
            this.logger.WriteDebug("SocketManager - DeregisterSocket {0}", SocketHelper.GetSocketDescription(snt.Sock));
            smapLocker.EnterWriteLock();
            try
            {
                if (snt.Sock != null)
                    smap.Remove(snt.Sock);
            }
            finally
            { smapLocker.ExitWriteLock(); }
        }

        /// <summary>
        /// Returns true whenever the socket is a key, even if the target now reports a different or
        /// null socket. That mismatch is only logged as a warning, and the caller still dispatches
        /// to the target.
        /// </summary>
        private bool TryGetNotificationTarget(Socket s, out NotificationTarget snt)
        {
            bool found;

            smapLocker.EnterReadLock();
            try
            {
                found = smap.TryGetValue(s, out snt);
            }
            finally
            { smapLocker.ExitReadLock(); }

            if (!found)
            {
                this.logger.WriteDebug("SocketManager - Notification target not found in dictionary for socket {0}", SocketHelper.GetSocketDescription(s));
            }
            else
            {
                if (snt.Sock == null || snt.Sock.Handle != s.Handle)
                {
                    this.logger.WriteWarning("SocketManager - Notification target found in dictionary have a different socket istance, TargetSocket = {0}, FoundSocket = {1}",SocketHelper.GetSocketDescription(s),SocketHelper.GetSocketDescription(snt.Sock));
                }
            }
            return found;
        }

        #endregion
        #region Private Fields/Methods

        private Thread clientSocketsCheckThread;
        private Thread serverSocketsCheckThread;

        /// <summary>
        /// Each polling thread has its own buffer, and reuses it for every read on that thread.
        /// OnData implementations must therefore copy the first n bytes they keep before returning.
        /// A single Receive delivers at most 8000 bytes.
        /// </summary>
        private byte[] clientSocketsReadBuffer = new byte[8000];
        private byte[] serverSocketsReadBuffer = new byte[8000];

        ReaderWriterLockSlim smapLocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Maps each socket to its target; the sockets that Select reports are looked up here to
        /// find whom to notify.
        /// </summary>
        Dictionary<Socket, NotificationTarget> smap = new Dictionary<Socket, NotificationTarget>();

        /// <summary>
        /// MemberwiseClone is shallow, so a clone refers to the same NotificationTarget.
        /// </summary>
        class NotificationTargetEvent : ICloneable
        {
            public NotificationTarget Target { get; set; }

            public object Clone()
            {
                return MemberwiseClone();
            }
        }

        /// <summary>
        /// Contract implemented per socket; callbacks run on a polling thread, one socket at a
        /// time. IsServerSock chooses the thread, WritePending or ConnectPending add the socket to
        /// the write check, and Listening gates OnAcceptPending. With the default flags, a target
        /// is watched only for reading and errors.
        /// </summary>
        public abstract class NotificationTarget
        {
            public abstract bool Closed { get; }
            public abstract void Close();
            public abstract Socket Sock { get; }

            public virtual void OnDisconnected()
            {
            }
            public virtual void OnConnected()
            {
            }
            public virtual void OnCanSend()
            {
            }
            public virtual void OnAcceptPending()
            {
            }
            public virtual void OnData(byte[] data, int n)
            {
            }
            public virtual bool WritePending
            {
                get
                {
                    return false;
                }
            }
            public virtual bool ConnectPending
            {
                get
                {
                    return false;
                }
            }
            public virtual bool Listening
            {
                get
                {
                    return false;
                }
            }
            public virtual bool IsServerSock
            {
                get
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs until disposing is set. Each pass clears the reused SocketEvent and snapshots open
        /// targets that have a socket and pass the filter. With no targets it sleeps for the
        /// interval; otherwise it builds the check lists, waits in Select and handles whatever is
        /// ready. Sockets registered meanwhile join on the next pass.
        /// </summary>
        void SocketSignaller(Func<NotificationTarget, bool> includeNotificationTarget, byte[] buffer)
        {
            int interval = 100; // timeout for Select() call (ms) If no new sockets are added nothing else are happening this interval is used for sleep.
            // Select takes microseconds, so 100 ms becomes 100000.
            int timeoutusec = interval * 1000;
            SocketEvent se = new SocketEvent();

            while (true)
            {
                if (disposing)
                    return;


                se.Clear();

                NotificationTarget[] ns = null;
                smapLocker.EnterReadLock();
                try
                {
                    ns = smap.Values
                           .Where(sn => sn != null && !sn.Closed && sn.Sock != null)
                           .Where(sn => includeNotificationTarget == null || includeNotificationTarget(sn))
                           .ToArray();
                }
                finally
                { smapLocker.ExitReadLock(); }

                if (ns.Length == 0)
                    Thread.Sleep(interval);
                else
                {
                    foreach (var sn in ns)
                    {
                        // Checked again because a target can close or drop its socket after the
                        // snapshot was taken.
                        if (sn != null && !sn.Closed && sn.Sock != null)
                        {
                            // Always used also for server socket so we get notified when a connection wants to be acceptd
                            se.checkRead.Add(sn.Sock);
                            // Write readiness is requested only while a send or connect is
                            // pending; otherwise an idle connected socket with buffer space would
                            // be reported writable on every pass.
                            if (sn.WritePending || sn.ConnectPending)
                                se.checkWrite.Add(sn.Sock);

                            se.checkError.Add(sn.Sock);
                        }
                    }
                    try
                    {
                        // checkRead holds every snapshot socket, so Select never gets three empty
                        // lists. On return, Select leaves only the ready sockets in each list.
                        // After a timeout with no activity all three are empty and the handler is
                        // skipped.
                        Socket.Select(se.checkRead, se.checkWrite, se.checkError, timeoutusec);
                        if (se.checkRead.Count > 0 || se.checkWrite.Count > 0 || se.checkError.Count > 0)
                        {
                            SocketEventHandler(se, buffer);
                        }
                    }
                    catch
                    {
                        // sockets that have been dispose already
                    }
                }
            }
        }

        /// <summary>
        /// Each socket is looked up in the map again, so one removed since the snapshot is skipped.
        /// Each callback is wrapped, so an exception from one target is logged without stopping the
        /// others in the same list.
        /// </summary>
        void SocketEventHandler(SocketEvent se, byte[] sockReadBuffer)
        {
            if (disposing)
                return;
            try
            {
                foreach (var s in se.checkWrite)
                {
                    if (disposing)
                        return;
                    NotificationTarget sn;
                    if (TryGetNotificationTarget(s, out sn))
                    {
                        try
                        {
                            // A zero-timeout Poll re-confirms writability just before the
                            // callback. A pending connect takes precedence and goes to
                            // OnConnected; OnCanSend is used only when a write is pending and no
                            // connect is.
                            if (s.Poll(0, SelectMode.SelectWrite))
                            {
                                if (!sn.Closed)
                                {
                                    if (sn.ConnectPending)
                                        sn.OnConnected();
                                    else
                                    if (sn.WritePending)
                                        sn.OnCanSend();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.WriteError("SocketEventHandler exception cought (checkWrite) {0} {1} -- ", e.Message, e.ToIndentedString());
                        }
                    }
                }

                if (disposing)
                    return;

                foreach (var s in se.checkRead)
                {
                    if (disposing)
                        return;
                    NotificationTarget n;
                    if (TryGetNotificationTarget(s, out n))
                    {
                        try
                        { 
                            if (!n.Closed)
                            {
                                // On a listening socket, readable means a connection is waiting;
                                // the manager only signals it and leaves Accept to the target.
                                if (n.IsServerSock)
                                {
                                    if (n.Listening)
                                        n.OnAcceptPending();
                                }
                                else
                                { 
                                    bool wouldBlock = false;
                                    int nr = 0;
                                    try
                                    {
                                        nr = s.Receive(sockReadBuffer);
                                    }
                                    catch (SocketException se1)
                                    {
                                        //Some real error happen that is different from non blocking should result of no data,
                                        if (!(wouldBlock = se1.SocketErrorCode == SocketError.WouldBlock))
                                            logger.WriteDebug("{0}", se1);
                                    }
                                    catch (Exception e)
                                    {
                                        logger.WriteDebug("{0}", e);
                                    }
                                    // WouldBlock means there is no data yet, and nothing is
                                    // reported. Otherwise, zero bytes or any other failure that
                                    // leaves nr at 0 becomes OnDisconnected: a readable socket
                                    // returning 0 means the peer closed, and a reset that raises
                                    // SocketException ends the same way. For example, 120 bytes
                                    // received calls OnData(buffer, 120).
                                    if(!wouldBlock)
                                    { 
                                        if (nr <= 0)
                                        {
                                            n.OnDisconnected();
                                        }
                                        else
                                        {
                                            n.OnData(sockReadBuffer, nr);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        { 
                            logger.WriteError("SocketEventHandler exception cought (checkRead) {0} {1} -- ", e.Message, e.ToIndentedString());
                        }
                    }
                }

                if (disposing)
                    return;

                foreach (var s in se.checkError)
                {
                    if (disposing)
                        return;
                    NotificationTarget sn;
                    if (TryGetNotificationTarget(s, out sn))
                    {
                        try
                        {
                            // An error during a pending connect is also reported through
                            // OnConnected, so that callback cannot assume the connection
                            // succeeded. On any other socket, an error becomes OnDisconnected.
                            if (s.Poll(0, SelectMode.SelectError))
                            {
                                if (!sn.Closed)
                                {
                                    if (sn.ConnectPending)
                                        sn.OnConnected();
                                    else
                                        sn.OnDisconnected();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            logger.WriteError("SocketEventHandler exception cought (checkError) {0} {1} -- ", e.Message, e.ToIndentedString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.WriteError("Exception in SocketEventHandler {0} {1} -- ", e.Message, e.ToIndentedString());
            }
        }

        #region IClonable impl.

        /// <summary>
        /// The three lists are kept and cleared on each pass instead of being allocated again, and
        /// Select trims them in place.
        /// </summary>
        class SocketEvent : ICloneable
        { 
            public List<Socket> checkRead = new List<Socket>();
            public List<Socket> checkWrite = new List<Socket>();
            public List<Socket> checkError = new List<Socket>();

            public void Clear()
            {
                checkRead.Clear();
                checkWrite.Clear();
                checkError.Clear();
            }

            /// <summary>
            /// ToList copies each list, so the clone is unaffected when the original is cleared on
            /// the next pass.
            /// </summary>
            public object Clone()
            { 
                SocketEvent se = new SocketEvent();

                se.checkRead = checkRead.ToList();
                se.checkWrite = checkWrite.ToList();
                se.checkError = checkError.ToList();

                return se;
            }
        }
        #endregion

        #endregion
    }
}
