using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Linq;

using Logger = Lanrilin.Framework.Logging.Logger;

namespace Lanrilin.Framework.ISC.Core.Threading
{
    /// <summary>
    /// La classe ImplicitDispatcher è attachata ad un oggetto di logica per eseguirne i singoli job in 
    /// modo implicito. Possiede un thead che si occupa del rilancio dei 
    /// job tramite un event.
    /// </summary>
    public class ImplicitDispatcher : IDispatchingContext, IDisposable
    {
        /// <summary>
        /// An item whose work call runs longer than this many milliseconds is logged as slow.
        /// </summary>
        private const int DISPATCHER_SLOW_OPERATION_THRESHOLD = 1000;
        /// <summary>
        /// Interval in milliseconds between two status lines written by the producer loop.
        /// </summary>
        private const int DISPATCHER_MONITORING_THRESHOLD = 30000;
        private const int DISPATCHER_EVENT_COUNT_LIMIT = 0;
        private const int DISPATCHER_EVENT_COUNT_TOP = 10;
        /// <summary>
        /// Signature of a dispatcher's Dispatch: with fetch true it only reports whether work is
        /// pending, with fetch false it runs one item and returns whether more is left.
        /// </summary>
        private delegate bool _dispatcher(bool fetch);

        private AutoResetEvent eventPosted = null;
        private CancellationTokenSource globalCancellationTokenSource = null;
        private BlockingCollection<_dispatcher> eventsReadyToExecute = null;
        private Thread producerThread = null;
        private Thread[] consumerThreads = null;

        private string _identifier = null;
        private Logger logger = null;

        /// <summary>
        /// Costruttore, per la creazione di un dispatcher implicito 
        /// </summary>
        /// <param name="identifier">Identificativo univoco dell'oggetto</param>
        /// <param name="nThreads">Numero di thread per risolvere le invocazioni sugli event dispatchers associati.</param>
        public ImplicitDispatcher(string identifier, int nThreads)
            : this(identifier, nThreads, 1000)
        {
        }

        /// <summary>
        /// Guarded by its own lock, which also guards the shutdown and dispose flags and the thread
        /// arrays.
        /// </summary>
        List<IInternalEventDispatcher> _dispatchers = new List<IInternalEventDispatcher>();
        bool _isShuttingDown = false;
        bool _isDisposing = false;
        /// <summary>
        /// Starts at -1 so that the first pre-increment in Produce lands on index 0.
        /// </summary>
        int _lastStartIdx = -1;
        /// <summary>
        /// Timeout in milliseconds of the producer wait; only on a timeout does the loop check the
        /// shutdown flags, so this bounds how long the producer takes to notice a stop.
        /// </summary>
        int _waitTime = 100;

        bool disposed = false;
        /// <summary>
        /// Costruttore implicito
        /// </summary>
        /// <param name="nThreads">Numero di thread dedicati all'oggetto corrente.</param>
        public ImplicitDispatcher(string identifier, int nThreads, int waitTime)
        {
            this._identifier = identifier;

            this._waitTime = waitTime;
            this.eventPosted = new AutoResetEvent(false);
            this.globalCancellationTokenSource = new CancellationTokenSource();

            // Create structure and collection
            this.eventsReadyToExecute = new BlockingCollection<_dispatcher>();
            // With nThreads at zero nothing ever consumes, so the producer blocks in Add once an
            // item is found until the token is cancelled.
            this.consumerThreads = new Thread[nThreads];

            // Create consumer threads
            for (int i = 0; i < nThreads; i++)
            {
                this.consumerThreads[i] = new Thread(Consume);
                this.consumerThreads[i].Name = string.Format("DispatcherConsumer_{0}_{1}", identifier, this.consumerThreads[i].ManagedThreadId);
                this.consumerThreads[i].Start();
            }

            // Create producer threads
            this.producerThread = new Thread(Produce);
            this.producerThread.Name = string.Format("DispatcherProducer_{0}_{1}", identifier, this.producerThread.ManagedThreadId);
            this.producerThread.Start();

            // The logger is assigned after the threads start, so a consumer or LogStatus running
            // before this line sees it as null.
            logger = Logger.Get("Dispatcher-" + identifier);
        }

        /// <summary>
        /// Writes a debug line with the pending-item total and up to ten of the longest queues. Any
        /// failure is swallowed, because it runs on the producer thread and must not end the loop.
        /// </summary>
        private void LogStatus(string description)
        {
            if (logger == null) return;
            try
            {
                int eventCount = 0;
                int nDispatchers = 0;
                StringBuilder detailsLongQueues = new StringBuilder();

                if (_dispatchers != null)
                {
                    lock (_dispatchers)
                    {
                        nDispatchers = _dispatchers.Count;
                        eventCount = _dispatchers.Sum(x => x.EventCount);

                        var longestQueues = _dispatchers.Where(x => x.EventCount > 0).OrderByDescending(x => x.EventCount).Take(DISPATCHER_EVENT_COUNT_TOP);
                        foreach (var dispatcher in longestQueues)
                        {
                            detailsLongQueues.Append(string.Format(" {0}={1}", dispatcher.Name, dispatcher.EventCount));
                        }
                    }
                }
                if (logger != null)
                {
                    logger.WriteDebug("ISC Dispatcher {0} - {1} - Status: Dispatchers={2}, Threads={3}, TotalPendingWorkItems={4}, MostLongQueues: {5}"
                        , _identifier, description, nDispatchers, ThreadsCount, eventCount, detailsLongQueues);
                }
            }
            catch { }
        }

        /// <summary>
        /// Attacca una classe di logica al dispatcher dei job, utile per 
        /// risvegliare i thread sempre attivi come dei lacchè.
        /// </summary>
        /// <param name="dispatcher">La classe che risolve la logica dell'oggetto</param>
        public void AddDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class, ICloneable
        {
            var d = dispatcher as IInternalEventDispatcher;
            if (d == null)
                throw new ArgumentException("AddDispatcher expects an object that implement the interface IInternalEventDispatcher.");

            // The context is set before the dispatcher is listed, so whatever it signals lands on
            // this instance.
            d.DispatchingContext = this;
            lock (_dispatchers)
            {
                _dispatchers.Add(d);
            }
            LogStatus(string.Format("New dispatcher added: {0}", d.Name));
        }

        /// <summary>
        /// Disconnette l'oggetto di dispacching da quello corrente.
        /// </summary>
        /// <param name="dispatcher">L'oggetto da scollegare dal dispatcher.</param>
        public void RemoveDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class, ICloneable
        {
            var d = dispatcher as IInternalEventDispatcher;
            if (d == null)
                throw new ArgumentException("RemoveDispatcher expects an object that implement the interface IInternalEventDispatcher.");

            lock (_dispatchers)
            {
                _dispatchers.Remove(d);
            }
        }

        /// <summary>
        /// Segnala al dispatcher che c'è almeno un worker item da accodare da eseguire. Sfrutata in genere dalla classe di logica.
        /// </summary>
        public void Signal()
        {
            try
            {
                // Wakes the producer. It is an AutoResetEvent, so several Set calls before one
                // wait collapse into a single wake-up; the re-signals in Produce and Consume make
                // up for the lost ones.
                this.eventPosted.Set();
            }
            catch (Exception)//non deve succedere mai, il thread qui non si sincronizza mai su questo event, che non viene disposed mai!
            {
                // è fallito, ci siam persi un event, pace...
            }
        }

        /// <summary>
        /// Recupera il mumero dei thread realmente usati
        /// </summary>
        public int ThreadsCount
        {
            get
            {
                lock (_dispatchers)
                {
                    return this.consumerThreads.Length;
                }
            }
        }

        internal void Produce()
        {
            try
            {
                Stopwatch monitoringTime = new Stopwatch();
                monitoringTime.Start();

                CancellationToken token = this.globalCancellationTokenSource.Token;
                while (true)
                {
                    // Index 0 means work was signalled, index 1 means cancelled, and WaitTimeout
                    // means the interval ran out.
                    var idx = WaitHandle.WaitAny(new WaitHandle[] { this.eventPosted, token.WaitHandle }, _waitTime);

                    if (idx == 1) // Operazione annullata. Uscita dal ciclo.
                        break;

                    if (idx == 0) // Possibile operazione da accodare
                    {
                        _dispatcher item = null;
                        lock (_dispatchers)
                        {
                            if (_dispatchers.Count > 0)
                            {
                                // Round robin: the scan starts one slot after the previous hit, so
                                // a busy dispatcher cannot starve the others. With 3 dispatchers
                                // and a last hit at 2, the scan order is 0, 1, 2.
                                _lastStartIdx = (++_lastStartIdx) % _dispatchers.Count;
                                for (int i = 0; i < _dispatchers.Count; i++)
                                {
                                    var idxElem = (_lastStartIdx + i) % _dispatchers.Count;
                                    _dispatcher executeDispatch = new _dispatcher(_dispatchers[idxElem].Dispatch);
                                    // The fetch probe runs under the list lock, so a
                                    // Dispatch(true) implementation must not call back into Add or
                                    // Remove on this context.
                                    if (executeDispatch(true))
                                    {
                                        item = executeDispatch;
                                        _lastStartIdx = idxElem;
                                        break; // esce del foreach se ha trovato qualcosa da fare
                                    }
                                }
                            }
                        }
                        if (item != null)
                        {
                            // Sets the event again before queueing, because only one item is taken
                            // per wake-up and other dispatchers may still hold work.
                            this.Signal();
                            // Blocks only if the collection is bounded, which it is not here; the
                            // token breaks the wait on shutdown.
                            eventsReadyToExecute.Add(item, token); // se qualcuno lo sta leggiuccando, io entro dentro, non appena c'è un consumer free. Aggiungo l'item al "post office."
                        }
                    }
                    else
                    {
                        if (_isDisposing)
                        {
                            break;
                        }
                        if (ISCContext.Releasing)
                        {
                            break;
                        }
                        if (_isShuttingDown)
                        {
                            break;
                        }
                    }

                    // Monitoring
                    if (monitoringTime.ElapsedMilliseconds > DISPATCHER_MONITORING_THRESHOLD)
                    {
                        monitoringTime.Restart();
                        LogStatus("");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // la cancellazione del token termina il ciclo
            }
            catch (ThreadAbortException)
            {
                // finisce e non fa nulla
            }
            finally
            {
                if (this.eventsReadyToExecute != null)
                {
                    // Marks the collection complete so consumers leave GetConsumingEnumerable once
                    // it drains, even when the producer ends without a cancel.
                    this.eventsReadyToExecute.CompleteAdding();
                }
            }
        }

        internal void Consume()
        {
            try
            {
                CancellationToken token = this.globalCancellationTokenSource.Token;
                // Blocks until an item arrives, the token is cancelled
                // (OperationCanceledException, caught below) or adding is complete.
                foreach (_dispatcher worker in this.eventsReadyToExecute.GetConsumingEnumerable(token))
                {
                    if (_isDisposing || ISCContext.Releasing)
                    {
                        break;
                    }
                    if (_isShuttingDown)
                    {
                        break;
                    }
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    Stopwatch totalTime = new Stopwatch();
                    totalTime.Start(); 

                    long milliseconds;
                    bool slowOperation;
                    try
                    {
                        // Runs the client's work outside any lock. An exception is logged and the
                        // consumer keeps going.
                        var dispatchSuccess = worker(false); // chiama un Dispatch di un DispatchEvent di un cliente che mi ha ceduto la gestione dell'esecuzione.

                        if (dispatchSuccess)
                        {
                            // More work is pending on this dispatcher, so the producer is woken to
                            // queue it again.
                            this.Signal();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteError("ISC Dispatcher - Exception occured running a work item: {0}", ex);
                    }

                    totalTime.Stop();
                    milliseconds = totalTime.ElapsedMilliseconds;   // valuto il tempo impiegato per eseguire l'operazione
                    slowOperation = totalTime.ElapsedMilliseconds > DISPATCHER_SLOW_OPERATION_THRESHOLD;

                    #region monitoraggio operazioni lente
                    if (slowOperation)
                    {
                        // loggo tutto se l'operazione è lenta
                        logger.WriteDebug("ISC Dispatcher - Running work item - Duration (ms): {0} - {1}"
                            , milliseconds
                            , slowOperation ? "SLOW OPERATION" : "");
                    }
                    #endregion
                }
            }
            catch (OperationCanceledException)
            {
                // le special exceptions della token source vengono ignorate
            }
            catch (ObjectDisposedException)
            {
                // le special exceptions derivanti dal blocking collection vengono ignorate
            }
            catch (ThreadAbortException)
            {
                // finisce e non fa nulla
            }
        }

        /// <summary>
        /// Arresta il dispatcher.
        /// </summary>
        public void Shutdown(int timeout)
        {
            // The flag check and set under the lock make a second Shutdown call a no-op.
            lock (_dispatchers)
            {
                if (this._isShuttingDown)
                    return;
                this._isShuttingDown = true;
            }

            // trasmette il messaggio di cancellazione a tutte le mie copie di thread utilizzanti il task.
            this.globalCancellationTokenSource.Cancel();

            Thread[] shadow_consumerThreads = null;
            lock(_dispatchers)
            {
                shadow_consumerThreads = this.consumerThreads.ToArray();
            }

            foreach (var t in shadow_consumerThreads)
            {
                // Each consumer gets up to timeout milliseconds; one stuck in a work item is left
                // to the abort in disposingWorker.
                if (t.ThreadState != System.Threading.ThreadState.Stopped)
                    t.Join(timeout);
            }

            // Shutdown calls Dispose(true), which finishes asynchronously through disposingWorker.
            Dispose(true);
        }


        protected virtual void Dispose(bool disposing)
        {
            lock (_dispatchers)
            {
                if (disposed || _isDisposing) 
                    return;
                _isDisposing = true;
            }

            if (disposing)
            {
                // Aborting the threads runs on the thread pool, so a Dispose called from a
                // consumer thread does not abort itself in the middle of the call.
                ThreadPool.QueueUserWorkItem(disposingWorker);
                Thread.Sleep(1);
            }
            else
                disposed = true;
        }

        /// <summary>
        /// Aborts consumers still alive, then clears the list and closes the event once only, under
        /// the lock, so a late Signal hits the catch in Signal.
        /// </summary>
        private void disposingWorker(object state)
        {
            Thread[] shadow_consumerThreads = null;
            lock (_dispatchers)
            {
                shadow_consumerThreads = this.consumerThreads.ToArray();
            }

            foreach (var t in shadow_consumerThreads)
            {
                if (t.ThreadState != System.Threading.ThreadState.Stopped)
                    t.Abort();
            }

            lock (_dispatchers)
            {
                if (!disposed)
                {
                    _dispatchers.Clear();
                    eventPosted.Close();
                }
                disposed = true;
            }
            logger = null;
        }
        /// <summary>
        /// Allows to release implicit dispatcher.
        /// </summary>
        public void Dispose()
        {
            // Only one millisecond per consumer, so Dispose waits very little before the abort
            // path takes over.
            Shutdown(1);
        }
    }
}
