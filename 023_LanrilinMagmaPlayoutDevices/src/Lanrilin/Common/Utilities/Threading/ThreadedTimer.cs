using System;
using System.Diagnostics;
using System.Threading;
using Lanrilin.Magma.Playout.Devices;

namespace Lanrilin.Common.Utilities.Threading
{

    /// <summary>
    /// The EventArgs instance raised by the Elapsed event of the ThreadedTimer class.
    /// </summary>
    public class ThreadedTimerEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the time when the timer is elapsed.
        /// </summary>
        public DateTime SignalTime
        {
            get;
            set;
        }
    }


    /// <summary>
    /// Represents a thread-based timer optimized to be used within server applications.
    /// It implements a subset of interface and functionalities of System.Timer.Timer class and supports low resolution time ticks (interval down to the millisecond).
    /// </summary>
    public class ThreadedTimer : IDisposable
    {
        /// <summary>
        /// Elapsed runs on one dedicated background thread, handlers one after another; the next
        /// wait starts only after they return, so with Interval 10 and 3 ms of handlers ticks land
        /// about 13 ms apart.
        /// </summary>
        private const int THREAD_TIMEOUT = 1000; //milliseconds

        /// <summary>
        /// Guards creation and release of the thread and its three events, which CleanUp nulls from
        /// the timer thread.
        /// </summary>
        private object lockObject = new object();
        private Thread internalThread;
        private ManualResetEventSlim startEvent;
        private ManualResetEventSlim stopEvent;
        private ManualResetEventSlim disposeEvent;

        #region --> Properties

        /// <summary>
        /// Gets the name of the timer.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the interval in milliseconds.
        /// </summary>
        /// <value>The interval.</value>
        public int Interval
        {
            // Read on every loop pass, so a change applies from the next wait; -1 never ticks,
            // other negative values make the wait throw and end the thread.
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the timer is currently enabled (started).
        /// </summary>
        public bool Enabled
        {
            get;
            private set;
        }


        #endregion



        #region --> Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadedTimer"/> class with an interval and a name.
        /// </summary>
        /// <param name="interval">The interval in milliseconds.</param>
        /// <param name="name">The name.</param>
        public ThreadedTimer(int interval, string name)
        {
            Interval = interval;
            Name = name;
            Enabled = false;
        }

        #endregion



        #region --> Events

        /// <summary>
        /// Occurs when the timer interval has elapsed.
        /// </summary>
        public event ThreadedTimerEventHandler Elapsed;

        #endregion



        #region --> Methods

        /// <summary>
        /// Start the timer.
        /// </summary>
        public void Start()
        {
            // Set before the thread exists so the new loop skips waiting on startEvent.
            Enabled = true;
            // Creates the events, so they are touched only after this call.
            StartThread(); //starts the internal thread that loops
            startEvent.Set();
            // Clears a stop signal left by an earlier Stop so the next wait times out normally.
            stopEvent.Reset();
            disposeEvent.Reset();
        }

        /// <summary>
        /// Stop the timer.
        /// </summary>
        public void Stop()
        {
            // Locked so CleanUp cannot null the events between the checks and the calls; they are
            // null whenever no thread runs.
            lock (lockObject)
            {
                Enabled = false;
                if (startEvent != null) startEvent.Reset();
                // Makes the pending wait return index 0; the loop then sees Enabled false and
                // blocks on startEvent.
                if (stopEvent != null) stopEvent.Set(); //stops the internal thread loop
            }
        }


        /// <summary>
        /// Starts the internal thread.
        /// </summary>
        private void StartThread()
        {
            // Double-checked so concurrent Start calls create at most one thread.
            if (internalThread == null)
            {
                lock (lockObject)
                {
                    if (internalThread == null)
                    {
                        //initialize events
                        internalThread = new Thread(new ThreadStart(ThreadLoop));
                        internalThread.Name = $"ThreadedTimer({Name}) loop thread";
                        // Background, so an undisposed timer does not keep the process alive.
                        internalThread.IsBackground = true;
                        // Created set, so a freshly started loop does not block even if it reads
                        // Enabled late.
                        startEvent = new ManualResetEventSlim(true);
                        stopEvent = new ManualResetEventSlim(false);
                        disposeEvent = new ManualResetEventSlim(false);
                        //start thread
                        internalThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Stops the internal thread.
        /// </summary>
        /// <param name="timeout">The timeout in milliseconds.</param>
        private void StopThread(int timeout)
        {
            if (internalThread != null)
            {
                bool join = false;
                Thread thread = internalThread;
                lock (lockObject)
                {
                    if (internalThread != null)
                    {
                        // A thread cannot join itself; when Dispose runs inside an Elapsed handler
                        // the join is skipped and the loop ends on its own through disposeEvent.
                        thread = internalThread;
                        if (Thread.CurrentThread.ManagedThreadId != thread.ManagedThreadId) join = true;
                    }
                }

                if (join)
                {
                    if (!thread.Join(timeout)) //join current thread to the ThreadedTimer thread
                    {
                        //killing the thread abruptly
                        thread.Abort();
                    }
                }
            }

        }

        /// <summary>
        /// ThreadedTimer thread body.
        /// </summary>
        private void ThreadLoop()
        {
            try
            {
                do
                {
                    // Dispose takes priority over every other signal and is checked before each
                    // wait.
                    if (disposeEvent.IsSet) break;

                    if (!Enabled)
                    {
                        //wait for the start event signal
                        WaitHandle[] whAll = new WaitHandle[2] { startEvent.WaitHandle, disposeEvent.WaitHandle };
                        // No timeout: an idle timer blocks here until Start or Dispose.
                        WaitHandle.WaitAny(whAll);
                        if (disposeEvent.IsSet) break;
                    }

                    WaitHandle[] waitHandles = new WaitHandle[2] { stopEvent.WaitHandle, disposeEvent.WaitHandle };
                    // Returns 0 for stop, 1 for dispose, or WaitTimeout when Interval passes with
                    // neither set; Interval 0 fires back to back.
                    int waitResult = WaitHandle.WaitAny(waitHandles, Interval);
                    if (waitResult == 0) //stopEvent received
                    {
                        continue;
                    }
                    else if (waitResult == 1) //disposeEvent received
                    {
                        break;
                    }
                    else if (waitResult == WaitHandle.WaitTimeout)
                    {
                        // A failing handler is logged and ticking continues; only errors outside
                        // this block end the thread.
                        try
                        {
                            //timeout expired -> raise the Elapsed event   
                            OnElapsed();
                        }
                        catch (Exception ex)
                        {
                            DevicesHelper.Log(TraceEventType.Error, nameof(ThreadedTimer), "Exception: {0}", ex.Message);
                        }

                    }
                }
                while (true);
            }
            catch (Exception ex)
            {
                DevicesHelper.Log(TraceEventType.Error, nameof(ThreadedTimer), "Exception: {0}", ex.Message);
            }
            finally
            {
                try
                {
                    // Releases the events and clears internalThread, so a later Start builds a new
                    // thread.
                    this.CleanUp();
                }
                catch
                {
                }
            }

        }

        /// <summary>
        /// Releases managed resource needed by the thread procedure loop.
        /// </summary>
        private void CleanUp()
        {
            if (internalThread != null)
            {
                lock (lockObject)
                {
                    internalThread = null;

                    if (startEvent != null)
                    {
                        startEvent.Dispose();
                        startEvent = null;
                    }
                    if (stopEvent != null)
                    {
                        stopEvent.Dispose();
                        stopEvent = null;
                    }
                    if (disposeEvent != null)
                    {
                        disposeEvent.Dispose();
                        disposeEvent = null;
                    }
                }
            }

        }


        /// <summary>
        /// Raises the Elapsed event.
        /// </summary>
        protected virtual void OnElapsed()
        {
            ThreadedTimerEventHandler handler = Elapsed;

            if (handler != null)
            {
                // Each handler is called separately so one that throws does not skip the rest.
                Delegate[] invocationList = handler.GetInvocationList();
                // One UTC timestamp shared by every handler of this tick.
                var eventArgs = new ThreadedTimerEventArgs() { SignalTime = DateTime.UtcNow };
                foreach (Delegate d in invocationList)
                {
                    // Lets Stop or Dispose cut short the remaining handlers of a tick in progress.
                    if (disposeEvent.IsSet || !Enabled) break;

                    try
                    {
                        // DynamicInvoke wraps handler exceptions in TargetInvocationException, so
                        // the logged message is the wrapper's.
                        d.DynamicInvoke(new object[] { this, eventArgs });
                    }
                    catch (Exception ex)
                    {
                        DevicesHelper.Log(TraceEventType.Error, nameof(ThreadedTimer), "Exception: {0}", ex.Message);
                    }
                }
            }
        }

        #endregion



        #region --> Dispose

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Releases resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // disposeEvent exists only while the loop thread is alive, so Dispose does nothing
                // before the first Start or after the thread has ended.
                if (disposeEvent != null)
                {
                    // Set first so the loop exits when it wakes instead of going back to wait on
                    // startEvent.
                    disposeEvent.Set();
                    Elapsed = null;
                    Stop();
                    StopThread(THREAD_TIMEOUT);
                }
            }
        }

        #endregion
    }
}
