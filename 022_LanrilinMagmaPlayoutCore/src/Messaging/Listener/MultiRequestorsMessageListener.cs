/*
 * Keeps one MessageListener per requestor on a shared queue, starting and cancelling listeners so
 * that the running set matches the latest requestor list. Each listener gets its own cancellation
 * source and passes its requestor's Data to the callback as the extra argument. Cancelling the
 * shared token stops all of them, and the dictionary changes only while the lock is held.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{
    public class MultiRequestorsMessageListener
    {
        public class Requestor
        {
            public string RequestorId { get; set; }
            public object Data { get; set; }
        }

        private class CancellableListener
        {
            public MessageListener Listener { get; set; }
            public CancellationTokenSource Cancel { get; set; }
        }

        private IMessageBucketQueue m_Queue;
        private string m_QueueName;
        private Func<MessageItem, MessageListener, object, bool> m_Callback;
        private Dictionary<string, CancellableListener> m_Listeners = new Dictionary<string, CancellableListener>();
        private object m_Lock;
        private CancellationToken m_CancelAllToken;

        public MultiRequestorsMessageListener(IMessageBucketQueue queue, string queueName, Func<MessageItem, MessageListener, object, bool> callback, CancellationToken cancelAllToken)
        {
            m_CancelAllToken = cancelAllToken;
            m_Queue = queue;
            m_QueueName = queueName;
            m_Callback = callback;
            m_Lock = new object();
            // m_Lock is assigned before this line because a token that is already cancelled runs
            // StopAll at once, and StopAll takes that lock.
            m_CancelAllToken.Register(() => { StopAll(); });
        }

        public void NotifyRequestorsListChange(IEnumerable<Requestor> requestors)
        {
            // A duplicate id in the list starts only one listener, because the first is added to
            // the dictionary before the next is checked. RequestorId must not be null, since the
            // dictionary lookup throws on a null key.
            var hs = new HashSet<string>(requestors.Select(r => r.RequestorId));
            lock (m_Lock)
            {
                // start new listeners
                foreach (var r in requestors)
                {
                    // An existing listener keeps the Data captured when it started, even if the
                    // new list carries different Data for the same id.
                    if (m_Listeners.ContainsKey(r.RequestorId))
                        continue;
                    StartNewListener(r);
                }
                // kill unused listeners
                foreach (var r in m_Listeners.Keys.ToArray())
                {
                    if (hs.Contains(r))
                        continue;
                    RemoveListener(r);
                }
            }
        }

        private void RemoveListener(string listener)
        {
            CancellableListener c = m_Listeners[listener];
            m_Listeners.Remove(listener);
            // Cancelling only signals the listener; its thread exits at its next token check, so a
            // callback already running finishes.
            c.Cancel.Cancel();
        }

        private void StartNewListener(Requestor req)
        {
            var cts = new CancellationTokenSource();
            var cl = new CancellableListener()
            {
                Cancel = cts,
                Listener = new MessageListener(m_Queue, m_QueueName, req.RequestorId, (i, l) => { return m_Callback(i, l, req.Data); }, cts.Token)
            };
            m_Listeners.Add(req.RequestorId, cl);
            cl.Listener.Start();
        }

        private void StopAll()
        {
            lock (m_Lock)
            {
                foreach (var k in m_Listeners.Keys.ToArray())
                {
                    RemoveListener(k);
                }
            }

        }

    }
}
