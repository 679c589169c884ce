/*
 * Stores each named bucket as a serialized file in one directory and runs every operation as a
 * read, modify and rewrite of that file while holding a process-wide lock. Read also rewrites the
 * file. Overwrite and Create skip the read by supplying the bucket to write.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Helpers;

namespace Lanrilin.Magma.Playout.Core.Messaging.Storage
{
    [Component]
    public class FileSystemMessageBucketStorage : IMessageBucketStorage, IDisposable
    {
        /// <summary>
        /// Static, so every instance in the process serializes its file access through this one
        /// lock.
        /// </summary>
        private static object m_Lock = new object();
        private string m_Path;

        public FileSystemMessageBucketStorage(string path)
        {
            m_Path = path;
            Directory.CreateDirectory(m_Path);
        }

        public void Create(string name)
        {
            Overwrite(name, new MessageBucket());
        }

        public void Overwrite(string name, MessageBucket bucket)
        {
            ChangeBucket(name, b =>
            {
                return null;
            }, bucket);
        }

        public MessageBucket Read(string name)
        {
            return ChangeBucket(name, b =>
            {
                return null;
            }).MessageBucket;
        }

        public void Queue(string name, MessageItem message)
        {
            ChangeBucket(name, b =>
            {
                b.Add(message);
                return null;
            });
        }

        public MessageItem Extract(string name, bool failure = false, string requestorid = null)
        {
            return ChangeBucket(name, b =>
            {
                // Only items tagged with exactly this requestor id match. A null id therefore
                // matches unreserved items, and a requestor's extract never falls back to
                // unreserved ones.
                var ret = b.FirstOrDefault(m => m.NamedRequestorId == requestorid);
                if (ret != null)
                    b.Remove(ret);
                return ret;
            }).MessageItem;
        }

        public MessageItem Reserve(string name, string requestorid)
        {
            // Returns the item already reserved by this requestor if there is one, otherwise
            // claims the first unreserved one. The new tag is saved because ChangeBucket rewrites
            // the file after op runs.
            return ChangeBucket(name, b =>
            {
                var ret = b.FirstOrDefault(m => m.NamedRequestorId == requestorid);
                if (ret != null)
                    return ret;
                ret = b.FirstOrDefault(m => m.NamedRequestorId == null);
                if (ret != null)
                    ret.NamedRequestorId = requestorid;
                return ret;
            }).MessageItem;
        }

        public Bucket ReadAsBucket(string name)
        {
            return Read(name).AsBucket();
        }

        public void Dispose()
        {
        }

        private class InternalResult
        {
            public MessageBucket MessageBucket;
            public MessageItem MessageItem;
        }

        private InternalResult ChangeBucket(string name, Func<MessageBucket, MessageItem> op, MessageBucket replaceWith = null)
        {
            SecurityHelper.AssertPathNameFullySafe(name);
            // The name is checked before it becomes part of the file path.
            string fullName = Path.Combine(m_Path, name);
            lock (m_Lock)
            {
                // OpenOrCreate means an unknown name gets its file created on first access.
                using (var fs = new FileStream(fullName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    var bucket = replaceWith ?? Serialization.Create<MessageBucket>(fs);
                    var item = op(bucket);
                    // The file is rewound and truncated before writing, so a shorter bucket leaves
                    // none of the old content at the end.
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.SetLength(0);
                    var ms = new MemoryStream();
                    Serialization.Serialize(bucket, ms);
                    ms.WriteTo(fs);
                    return new InternalResult() { MessageBucket = bucket, MessageItem = item };
                }
            }

        }

    }

}
