/*
 * Polls one named queue on a dedicated background thread and passes each message to a callback
 * until the token is cancelled. With a requestor id, a message is first reserved for that
 * requestor and, after the callback, extracted with the failure flag set when the callback
 * returned false; without one, messages are extracted directly. An empty queue makes the thread
 * wait for the polling interval. Exceptions go to an optional error handler or are logged, and
 * polling continues either way.
 */
using Lanrilin.Framework.Logging;
using System;
using System.Threading;

namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{

    public class MessageListener
    {

        private IMessageBucketQueue m_Queue;
        private Func<MessageItem, MessageListener, bool> m_Callback;
        private Func<Exception, bool> m_ErrorHandler;
        private CancellationToken m_Token;
        private string m_QueueName;
        private string m_RequestorId;
        private Thread m_Thread;

        /// <summary>
        /// Milliseconds to wait after finding the queue empty; 5 * 1000 is five seconds.
        /// </summary>
        private int m_PollingInterval = 5 * 1000;

        private static Logger Log { get => Logger.Get("Core"); }

        public MessageListener(IMessageBucketQueue queue, string queueName, string requestorid, Func<MessageItem, MessageListener, bool> callback, CancellationToken token)
        {
            m_QueueName = queueName;
            m_RequestorId = requestorid;
            m_Queue = queue;
            m_Token = token;
            m_Callback = callback;
        }

        public void Start()
        {
            m_Thread = new Thread(Thread_Main);
            m_Thread.IsBackground = true;
            // The thread is named after ToString, for example MessageListener:name/(null) for a
            // listener without a requestor.
            m_Thread.Name = ToString();
            m_Thread.Start();
        }

        public override string ToString()
        {
            return "MessageListener:" + m_QueueName + "/" + (m_RequestorId ?? "(null)");
        }

        public IMessageBucketQueue Queue
        {
            get
            {
                return m_Queue;
            }
        }

        public CancellationToken Token
        {
            get
            {
                return m_Token;
            }
        }

        public string QueueId
        {
            get
            {
                return m_QueueName;
            }
        }

        public string RequestorId
        {
            get
            {
                return m_RequestorId;
            }
        }

        public int PollingInterval
        {
            get
            {
                return m_PollingInterval;
            }
            set
            {
                m_PollingInterval = value;
            }
        }

        public Func<Exception, bool> ErrorHandler
        {
            get
            {
                return m_ErrorHandler;
            }
            set
            {
                m_ErrorHandler = value;
            }
        }

        private void Thread_Main()
        {
            while (!m_Token.IsCancellationRequested)
            {
                try
                {
                    MessageItem mi;
                    if (m_RequestorId != null)
                        mi = m_Queue.Reserve(m_QueueName, m_RequestorId);
                    else
                        mi = m_Queue.Extract(m_QueueName);
                    if (mi != null)
                    {
                        bool failure = false;
                        // If cancellation arrives between taking the message and this check, the
                        // callback is skipped.
                        if (!m_Token.IsCancellationRequested)
                            failure = m_Callback(mi, this) == false;
                        // The follow-up extract is skipped on cancellation as well, so a reserved
                        // message is left reserved instead of removed.
                        if (!m_Token.IsCancellationRequested && m_RequestorId != null)
                            m_Queue.Extract(m_QueueName, failure: failure, requestorid: m_RequestorId);
                    }
                    else
                    {
                        // The wait ends early when the token is cancelled, so the loop exits
                        // promptly.
                        m_Token.WaitHandle.WaitOne(m_PollingInterval);
                    }
                }
                catch (Exception ex)
                {
                    bool handled = false;
                    // The error handler returns true to suppress the log entry; in both cases the
                    // loop continues with no polling delay.
                    if (m_ErrorHandler != null)
                        handled = m_ErrorHandler(ex);
                    if (!handled)
                        Log.WriteError("{0} - Unhandled error in message loop: {1}", this, ex);
                }
            }
        }


    }


}
