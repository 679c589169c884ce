/*
 * Pairs a locked queue with an auto-reset event, so a consumer can wait on WakeupEvent and then
 * dequeue what producers added.
 */
#region Imports

using System.Collections.Generic;
using System.Threading;
using Lanrilin.Framework.Logging;
#endregion

namespace Lanrilin.Magma.VideoDevices.EVS
{
    internal class WaitableQueue<T>
    {
        private Queue<T> m_internalQueue = new Queue<T>();
        /// <summary>
        /// Starts unsignalled, and several enqueues before a wait collapse into one signal, so one
        /// wake-up can cover many items.
        /// </summary>
        private AutoResetEvent m_signalEvent = new AutoResetEvent(false);

        public AutoResetEvent WakeupEvent
        {
            get { return m_signalEvent; }
        }

        public int Count
        {
            get { return m_internalQueue.Count; }
        }

        public void Enqueue(T pItem)
        {
            lock (m_internalQueue)
            {
                m_internalQueue.Enqueue(pItem);
                m_signalEvent.Set();
            }
        }

        /// <summary>
        /// Does not wait on the event, and on an empty queue Queue.Dequeue throws.
        /// </summary>
        public T Dequeue()
        {
            T ret = default(T);

            lock (m_internalQueue)
            {
                ret = m_internalQueue.Dequeue();
            }

            return ret;
        }
    }
}
