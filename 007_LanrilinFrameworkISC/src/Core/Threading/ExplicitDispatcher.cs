using System;
using System.Collections.Generic;
using System.Threading;

namespace Lanrilin.Framework.ISC.Core.Threading
{
    /// <summary>
    /// Il dispatcher esplicito serve ad uscare eventi non basati su altri event di .Net, 
    /// situazione in cui il dispatcher implicito non riesce a lavorare egregiamente.
    /// La classe è attachata ad un oggetto di logica che contiene al suo interno dei manual dispatcher.
    /// Un manual dispatcher permette di accodare dei job al primo event libero in giro per il framework. 
    /// </summary>
    public class ExplicitDispatcher : IDispatchingContext, IDisposable
    {
        // enqueue Dispatching
        private delegate bool _dispatcher(bool fetch);

        /// <summary>
        /// Holds delegates, not dispatcher objects; Remove works because delegates to the same
        /// method on the same target compare equal.
        /// </summary>
        private List<_dispatcher> _dispatchers = new List<_dispatcher>();
        private int _lastStartIdx = -1;

        /// <summary>
        /// Permette di definire un dispatcher basato su events
        /// </summary>
        public AutoResetEvent Event { get; private set; }

        private bool _disposed = false;

        /// <summary>
        /// Costruttore di un explicit dispatcher
        /// </summary>
        public ExplicitDispatcher()
        {
            Event = new AutoResetEvent(false);
        }

        /// <summary>
        /// Attacca un dispatcher che invoca direttamente il metodo passato.
        /// </summary>
        /// <param name="dispatcher">metodo da invocare nel momento in cui ci sia da schedularlo.</param>
        public void AddDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class, ICloneable
        {
            var d = dispatcher as IInternalEventDispatcher;
            if (d == null)
                throw new ArgumentException("AddDispatcher expects an object that implement the interface IInternalEventDispatcher.");

            d.DispatchingContext = this;
            lock (_dispatchers)
            {
                _dispatchers.Add(d.Dispatch);
            }
        }

        /// <summary>
        /// Disconnette il dispatcher dal chain.
        /// </summary>
        /// <param name="dispatcher">da rimuovere</param>
        public void RemoveDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class, ICloneable
        {
            var d = dispatcher as IInternalEventDispatcher;
            if (d == null)
                throw new ArgumentException("RemoveDispatcher expects an object that implement the interface IInternalEventDispatcher.");
            lock (_dispatchers)
            {
                _dispatchers.Remove(d.Dispatch);
            }
        }

        /// <summary>
        /// Sets the public Event so an outside loop waiting on it knows to call Dispatch.
        /// </summary>
        public void Signal()
        {
            Event.Set();
        }

        /// <summary>
        /// Metodo da chiamare nel momento in cui un dispatcher sia da accodare.
        /// </summary>
        public bool Dispatch()
        {
            _dispatcher dispatchItem = null;
            lock (_dispatchers)
            {
                if (_disposed) throw new InvalidOperationException("The object is disposed");
                if (_dispatchers.Count == 0) return false;

                _lastStartIdx = (++_lastStartIdx) % _dispatchers.Count;
                for (int i = 0; i < _dispatchers.Count; i++)
                {
                    var dispatcher = _dispatchers[(_lastStartIdx + i) % _dispatchers.Count];
                    if (dispatcher(true))
                    {
                        dispatchItem = dispatcher;
                        break;
                    }
                }
                if (dispatchItem == null) return false;
            }
            // The item runs outside the lock so a handler can add or remove dispatchers without
            // deadlocking.
            if (dispatchItem(false))
            {
                this.Signal();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Termina l'esecuzione del dispatcher, svuodando la coda interno.
        /// </summary>        
        public void Shutdown(int timeout)
        {
            Dispose(true);
        }

        /// <summary>
        /// Termina l'esecuzione del dispatcher, svuodando la coda interno.
        /// </summary>        
        public virtual void Dispose(bool disposing)
        {
            lock (_dispatchers)
            {
                if (_disposed) return;
                _disposed = true;
                // The sleep runs while the lock is held.
                Thread.Sleep(1);
            }

            if (disposing)
            {
                lock (_dispatchers)
                {
                    _dispatchers.Clear();
                    Event.Close();
                }
            }
        }

        /// <summary>
        /// Allows to release explicit dispatcher.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
