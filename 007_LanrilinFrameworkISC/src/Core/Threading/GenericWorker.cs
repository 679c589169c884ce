/*
 * Base class for a background loop on its own thread. Start registers the worker with the context
 * for disposal, marks it started, and the thread runs Begin, then Action repeatedly with an
 * Interval-millisecond pause, then End once Status leaves Started. Stop or Dispose sets the event
 * that cuts the pause short and marks the worker stopped; neither waits for the thread to finish.
 */
using System;
using System.Threading;
using SysThread = System.Threading.Thread;

namespace Lanrilin.Framework.ISC.Core.Threading
{
    public abstract class GenericWorker : IDisposable
    {
        internal enum WorkerStatus { None, Started, Stopped }
        internal WorkerStatus Status { get; private set; }

        public int Interval { get; set; }
        protected object syncObj = new object();
        ManualResetEvent outOfBusiness = new ManualResetEvent(false);

        protected GenericWorker()
        {
        }

        private void Loop()
        {
            Begin();
            while (Status == WorkerStatus.Started)
            {
                try
                {
                    // Exceptions from Action go to Error; one thrown by Error is dropped so the
                    // loop keeps running.
                    Action();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Error(ex);
                    }
                    catch { }
                }
                // An Interval of 0 means no pause; since Stop sets this event and nothing resets
                // it, the wait then returns at once.
                outOfBusiness.WaitOne(Interval);
            }
            End();
        }

        public void Start(string name)
        {
            lock (syncObj)
            {
                ISCContext.AddDisposable(this);
                // Set before the thread starts, so a Stop that comes before its first line is kept.
                Status = WorkerStatus.Started;
                SysThread loopThread = new SysThread(Loop);
                loopThread.Name = string.Format("{0}_{1}", name, loopThread.ManagedThreadId);
                loopThread.Start();
            }
        }

        public void Stop()
        {
            outOfBusiness.Set();
            lock (syncObj)
            {
                Status = WorkerStatus.Stopped;
            }
        }

        public abstract void Begin();
        public abstract void Action();
        public abstract void Error(Exception e);
        public abstract void End();

        public void Dispose()
        {
            Stop();
        }
    }
}
