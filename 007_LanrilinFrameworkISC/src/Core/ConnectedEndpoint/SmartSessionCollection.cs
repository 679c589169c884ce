/*
 * Thread-safe store of SmartSession records keyed by ID, guarded by one recursive reader/writer
 * lock. Public methods take the read or write lock and call the protected Unsafe helpers, which
 * assume the caller already holds it, so subclasses must keep that pairing. Queries return
 * snapshot lists, so callers can iterate after the lock is released. IDs come from a static
 * counter shared by every collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public class SmartSessionCollection : IDisposable
    {
        /// <summary>
        /// The recursive policy allows an update callback run under the write lock to call Get or
        /// Remove on the same thread.
        /// </summary>
        protected System.Threading.ReaderWriterLockSlim locker;
        protected Dictionary<int, SmartSession> internalList;
        /// <summary>
        /// Process-wide, so IDs are unique across collections; the first ID handed out is 1.
        /// </summary>
        protected static int uniqueId = 0;

        /// <summary>
        /// Reads without the lock, and returns 0 after Dispose, when internalList is null.
        /// </summary>
        public int Count
        {
            get { return (internalList == null) ? 0 : internalList.Count; }
        }

        public SmartSessionCollection()
        {
            this.locker = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);
            this.internalList = new Dictionary<int, SmartSession>();
        }

        /// <summary>
        /// Disposes the lock and every stored session, then drops the dictionary, so the locking
        /// methods cannot be used afterwards.
        /// </summary>
        public virtual void Dispose()
        {
            if (locker != null)
            {
                locker.Dispose();
                locker = null;
            }
            if (internalList != null)
            {
                foreach (SmartSession s in internalList.Values)
                {
                    if (s != null) s.Dispose();
                }
                internalList.Clear();
                internalList = null;
            }
        }

        /// <summary>
        /// Interlocked.Increment gives threads that create sessions at the same time distinct
        /// values.
        /// </summary>
        protected static int GetUniqueID()
        {
            return System.Threading.Interlocked.Increment(ref uniqueId);
        }

        /// <summary>
        /// The caller must hold at least the read lock; a missing ID yields null.
        /// </summary>
        protected SmartSession UnsafeGetSession(int ID)
        {
            SmartSession s = null;
            if (!internalList.TryGetValue(ID, out s)) s = null;
            return s;
        }

        /// <summary>
        /// ToList materialises the matches, so the result does not change if the dictionary is
        /// modified later.
        /// </summary>
        protected IEnumerable<SmartSession> UnsafeGetSessions(Predicate<SmartSession> predicate)
        {
            var l = internalList.Values.Where(s => predicate(s)).ToList();
            return l;
        }

        /// <summary>
        /// Removes by ID, so any instance with the same ID removes the stored one. Returns false
        /// when the ID is absent.
        /// </summary>
        protected bool UnsafeRemoveSession(SmartSession session)
        {
            return internalList.Remove(session.ID);
        }

        protected void UnsafeRemoveSessions(IEnumerable<SmartSession> sessions)
        {
            foreach (var session in sessions)
            {
                UnsafeRemoveSession(session);
            }
        }

        protected void UnsafeRemoveSessions(Predicate<SmartSession> predicate)
        {
            var l = UnsafeGetSessions(predicate);
            UnsafeRemoveSessions(l);
        }


        /// <summary>
        /// The callback runs under whatever lock the caller holds; nothing here takes a lock of its
        /// own.
        /// </summary>
        protected void UnsafeUpdateSession(SmartSession session, Action<SmartSession> updateFunction)
        {
            updateFunction(session);
        }

        protected void UnsafeUpdateSessions(IEnumerable<SmartSession> sessions, Action<SmartSession> updateFunction)
        {
            foreach (var session in sessions)
            {
                UnsafeUpdateSession(session, updateFunction);
            }
        }

        protected void UnsafeUpdateSessions(Predicate<SmartSession> predicate, Action<SmartSession> updateFunction)
        {
            var l = UnsafeGetSessions(predicate);
            UnsafeUpdateSessions(l, updateFunction);
        }


        /// <summary>
        /// Only allocates an ID; the session is not stored until Add.
        /// </summary>
        public SmartSession CreateNewEmptySession()
        {
            return new SmartSession(GetUniqueID());
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated ID, which here means adding the same session twice.
        /// </summary>
        public void Add(SmartSession session)
        {
            locker.EnterWriteLock();
            try
            {
                internalList.Add(session.ID, session);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public bool RemoveSession(SmartSession session)
        {
            bool res = false;
            locker.EnterWriteLock();
            try
            {
                res = UnsafeRemoveSession(session);
            }
            finally
            {
                locker.ExitWriteLock();
            }
            return res;
        }

        public void RemoveSessions(IEnumerable<SmartSession> sessions)
        {
            locker.EnterWriteLock();
            try
            {
                foreach (var session in sessions)
                {
                    UnsafeRemoveSession(session);
                }
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Matching and removal happen under one write lock, so no session can be added between
        /// them.
        /// </summary>
        public void RemoveSessions(Predicate<SmartSession> predicate)
        {
            locker.EnterWriteLock();
            try
            {
                var l = UnsafeGetSessions(predicate);
                foreach (var s in l)
                {
                    UnsafeRemoveSession(s);
                }
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Looks up by ID, so it returns the stored instance, which may differ from the argument or
        /// be null.
        /// </summary>
        public SmartSession GetSession(SmartSession session)
        {
            return GetSession(session.ID);
        }

        public SmartSession GetSession(int ID)
        {
            SmartSession s = null;
            locker.EnterReadLock();
            try
            {
                s = UnsafeGetSession(ID);
            }
            finally
            {
                locker.ExitReadLock();
            }
            return s;
        }

        /// <summary>
        /// The cast succeeds because UnsafeGetSessions returns a List.
        /// </summary>
        public IEnumerable<SmartSession> GetSessions(Predicate<SmartSession> predicate)
        {
            var l = new List<SmartSession>();
            locker.EnterReadLock();
            try
            {
                l = UnsafeGetSessions(predicate) as List<SmartSession>;
            }
            finally
            {
                locker.ExitReadLock();
            }
            return l;
        }

        /// <summary>
        /// Matches on the direct endpoint and both paths, with the strings compared by value.
        /// Returns null when nothing matches.
        /// </summary>
        public SmartSession GetSession(IConnectedEndpoint endpoint, String remotePath, String localPath)
        {
            return GetSessions(new Predicate<SmartSession>
                (s => (s.DirectEndPoint == endpoint) && (s.RemotePath == remotePath) && (s.LocalPath == localPath))).FirstOrDefault();
        }

        /// <summary>
        /// The callback runs inside the write lock, so readers and writers on other threads wait
        /// until it returns.
        /// </summary>
        public void UpdateSession(SmartSession session, Action<SmartSession> updateFunction)
        {
            locker.EnterWriteLock();
            try
            {
                UnsafeUpdateSession(session, updateFunction);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void UpdateSessions(IEnumerable<SmartSession> sessions, Action<SmartSession> updateFunction)
        {
            locker.EnterWriteLock();
            try
            {
                UnsafeUpdateSessions(sessions, updateFunction);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void UpdateSessions(Predicate<SmartSession> predicate, Action<SmartSession> updateFunction)
        {
            locker.EnterWriteLock();
            try
            {
                UnsafeUpdateSessions(predicate, updateFunction);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }
    }
}
