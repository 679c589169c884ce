/*
 * Keeps buckets in a static dictionary shared by every instance in the process, guarded by one
 * static lock. Read creates an empty bucket for an unknown name. The other operations call Read
 * while already holding the lock, which works because C# locks are re-entrant.
 */
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using Lanrilin.Magma.Playout.Core.ComponentModel;

namespace Lanrilin.Magma.Playout.Core.Messaging.Storage
{
    [Component]
    public class MemoryMessageBucketStorage : IMessageBucketStorage
    {
        private static Dictionary<string, MessageBucket> s_Dictionary = new Dictionary<string, MessageBucket>();
        private static object s_Lock = new object();

        public void Create(string name)
        {
            lock (s_Lock)
                s_Dictionary[name] = new MessageBucket();
        }

        public void Overwrite(string name, MessageBucket bucket)
        {
            lock (s_Lock)
                s_Dictionary[name] = bucket;
        }

        public MessageBucket Read(string name)
        {
            lock (s_Lock)
            {
                if (!s_Dictionary.ContainsKey(name))
                    Create(name);
                // The live bucket is returned, not a copy, so any change a caller makes after Read
                // happens outside the lock.
                return s_Dictionary[name];
            }
        }

        public void Queue(string name, MessageItem message)
        {
            lock (s_Lock)
            {
                Read(name).Add(message);
            }
        }

        public MessageItem Extract(string name, bool failure = false, string requestorid = null)
        {
            lock (s_Lock)
            {
                var queue = Read(name);
                // A requestor first gets its own reserved item and otherwise falls back to the
                // first unreserved one; with a null requestor id, both searches look for
                // unreserved items.
                MessageItem mi = queue.Where(m => m.NamedRequestorId == requestorid).FirstOrDefault();
                if (mi == null)
                    mi = queue.Where(m => m.NamedRequestorId == null).FirstOrDefault();
                if (mi != null)
                    queue.Remove(mi);
                return mi;
            }
        }

        public MessageItem Reserve(string name, string requestorid)
        {
            lock (s_Lock)
            {
                var queue = Read(name);
                MessageItem mi = queue.Where(m => m.NamedRequestorId == requestorid).FirstOrDefault();
                if (mi == null)
                    mi = queue.Where(m => m.NamedRequestorId == null).FirstOrDefault();
                // Tags the stored item in place; it stays in the bucket until Extract removes it.
                if (mi != null)
                    mi.NamedRequestorId = requestorid;
                return mi;
            }
        }

        public Bucket ReadAsBucket(string name)
        {
            return Read(name).AsBucket();
        }

        public void Dispose()
        {
        }
    }

}
