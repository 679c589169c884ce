/*
 * Per-session record that ties a session ID to its physical direct endpoint, the paths at both
 * ends, the owning connection manager and the session endpoint handed to that manager. It also
 * exposes a reader/writer lock through thin wrappers so callers can guard a session's fields.
 */
using System;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class SmartSession : IDisposable
    {
        /// <summary>
        /// The recursive policy lets a thread that holds the write lock enter it again or take a
        /// read lock. Every Enter must be paired with its Exit on the same thread.
        /// </summary>
        protected System.Threading.ReaderWriterLockSlim locker;

        /// <summary>
        /// Fixed at construction; SmartSessionCollection uses it as the dictionary key.
        /// </summary>
        public int ID { get; protected set; }

        public SmartSessionState State { get; set; }
        public DirectConnectedEndpoint DirectEndPoint { get; set; } // physical EP
        public String RemotePath { get; set; }
        public String LocalPath { get; set; }
        public SmartConnectionManager ConnectionManager { get; set; }

        public SmartConnectedEndpoint SessionEndPoint { get; set; }

        public SmartSession(int ID)
        {
            this.locker = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
            this.ID = ID;
        }

        /// <summary>
        /// Only drops references to the endpoints and manager. It does not close the endpoints or
        /// release the lock.
        /// </summary>
        public virtual void Dispose()
        {
            DirectEndPoint = null;
            ConnectionManager = null;
            SessionEndPoint = null;
        }

        public override string ToString()
        {
            string s = String.Format("Session ID/Local/Remote={0}/{1}/{2} State={3}", this.ID, LocalPath, RemotePath, State);
            return s;
        }

        public void EnterWriteLock()
        {
            locker.EnterWriteLock();
        }
        /// <summary>
        /// Returns false when the lock is not obtained within the timeout, and ExitWriteLock must
        /// only follow a true result.
        /// </summary>
        public bool TryEnterWriteLock(int millisecondsTimeout)
        {
            return locker.TryEnterWriteLock(millisecondsTimeout);
        }
        public bool TryEnterWriteLock(TimeSpan timeout)
        {
            return locker.TryEnterWriteLock(timeout);
        }
        public void ExitWriteLock()
        {
            locker.ExitWriteLock();
        }
        public void EnterReadLock()
        {
            locker.EnterReadLock();
        }
        public bool TryEnterReadLock(int millisecondsTimeout)
        {
            return locker.TryEnterReadLock(millisecondsTimeout);
        }
        public bool TryEnterReadLock(TimeSpan timeout)
        {
            return locker.TryEnterReadLock(timeout);
        }
        public void ExitReadLock()
        {
            locker.ExitReadLock();
        }

        /// <summary>
        /// An upgradeable read lets one thread read and later take the write lock without releasing
        /// first. Only one thread may hold it at a time.
        /// </summary>
        public void EnterUpgradeableReadLock()
        {
            locker.EnterUpgradeableReadLock();
        }
        public bool TryEnterUpgradeableReadLock(int millisecondsTimeout)
        {
            return locker.TryEnterUpgradeableReadLock(millisecondsTimeout);
        }
        public bool TryEnterUpgradeableReadLock(TimeSpan timeout)
        {
            return locker.TryEnterUpgradeableReadLock(timeout);
        }
        public void ExitUpgradeableReadLock()
        {
            locker.ExitUpgradeableReadLock();
        }
   }
}
