using System;
using System.Collections.Generic;
using System.Threading;

using Monitor = Lanrilin.Framework.Monitoring.Exposers.MonitorableAttribute;
using MonitorAttr = Lanrilin.Framework.Monitoring.Exposers.MonitorableAttribute;

namespace Lanrilin.Framework.ISC.Core.Threading
{
	[Monitor("EventDispatcher", "The dispatcher used to post events", Monitoring.MonitorLevelTypes.Framework, "Framework.EventDispatcher")]
	public class EventDispatcher<T> : IEventDispatcher<T>, IDisposable, IInternalEventDispatcher where T : class, ICloneable
	{
		private T _current = default(T);
		private Queue<T> queue = new Queue<T>();
		protected EventReceiver<T> OnEvent;
		
		private Object syncObj = new Object();
		private bool _disposed = false;
		private bool _isDispatching = false;
		IDispatchingContext _dispatchingContext= null;
		ManualResetEvent _shutdownEvent = null;

		/// <summary>No event queued, loaded or running (read under syncObj).</summary>
		private bool IsIdle => queue.Count == 0 && _current == null && !_isDispatching;

        IDispatchingContext IInternalEventDispatcher.DispatchingContext
        {
            set
            {
                _dispatchingContext = value;
            }
        }

        public string Name { get; set; }

		[MonitorAttr("QueuedEvents", "The number of events still to dispatch", Monitoring.MonitorLevelTypes.Framework, "Framework.EventDispatcher.EventCount")]
		public int EventCount
		{
			get
			{
				lock (syncObj)
				{
					return queue.Count;
				}
			}
		}

        public event EventHandler<Data.ErrorEventArgs> Error;

		internal virtual void OnError(Exception exception)
		{
            EventForwarder.Fire<Data.ErrorEventArgs>(Error, this, new Data.ErrorEventArgs(exception));
		}

		public EventDispatcher(EventReceiver<T> onEvent, string name)
		{
			OnEvent = onEvent;
			if (string.IsNullOrEmpty(name))
				Name = Logging.Logger.GetTypeFullname(GetType());
			else
				Name = name;
		}

		/// <summary>
		/// Sends the specified event into the queue to be signaled from the other thread
		/// </summary>
		/// <param name="eventData">The event object that have to be queued</param>
        public void Post(T eventData)
		{
			// Cloned outside the lock so the caller may reuse or change its object after Post
			// returns.
			T _event = (T)eventData.Clone();
			lock (syncObj)
			{
				if (_disposed)
					throw new ObjectDisposedException("EventDispatcher");

				// Posting is refused once Shutdown has begun draining the queue.
				if (_shutdownEvent != null)
					throw new InvalidOperationException("The dispatcher is shutting down");

				queue.Enqueue(_event);
			}

			// The signal is sent outside the lock; with no context attached, events stay queued.
			if (_dispatchingContext != null)
				_dispatchingContext.Signal();
		}

        // true if should try to dispatch other id available
        bool IInternalEventDispatcher.Dispatch(bool fetch)
		{
			if (!fetch)
				return invokeCurrentEvent();
			else
			{
                            lock (syncObj)
                            {
                                if (queue.Count == 0)
                                {
                                    // An event loaded or running still holds the shutdown waiter.
                                    if (_shutdownEvent != null && IsIdle)
                                        _shutdownEvent.Set();
                                    return false;
                                }

                                // Keeps delivery in order: no new event is loaded while another is
                                // pending or running.
                                if (_current != null || _isDispatching)
                                    // Already loaded/dispatching
                                    return false;

                                _current = queue.Dequeue();
                                return true;
                            }
			}
		}

		// return true if should check for another event
		private bool invokeCurrentEvent()
		{
			T current;
			lock (syncObj)
			{
				// Claims the loaded event under the lock so two threads never run it at once.
				if (!_isDispatching)
				{
                    _isDispatching = true;
                    current = _current;
                    _current = null;
				}
				else
					current = null;
			}

            if (current != null)
            {
                bool retVal = false;
                try
                {
                    try
                    {
                        OnEvent(current);
                    }
                    catch (Exception ex)
                    {
                        // Handler exceptions are logged and raised through Error, so one bad event
                        // does not stop the queue.
                        Logging.Logger.Get("Dispatcher").WriteError("exception in dispatcher:{0}", ex);
                        OnError(ex);
                    }
                }
                finally
                {
                    lock (syncObj)
                    {
                        _isDispatching = false;
						// The shutdown waiter is released only when the queue is empty after the
						// last handler.
						if (queue.Count == 0)
						{
						if (_shutdownEvent != null)
							_shutdownEvent.Set();
					    	}
						else
							retVal = true;
                    }
                }
                return retVal;
            }
			else
			{
				// in this condition nothing left to read, kill it if needed
				lock(syncObj)
				{
					if (_shutdownEvent != null && IsIdle)
						_shutdownEvent.Set();
				}

				return false;
			}
		}

        // Block the calling thread until all the events left to be dispatched are dispatchetd or time expires
		public bool Shutdown(int timeout)
		{
			bool _result=true;

			lock (syncObj)
			{
				if (_shutdownEvent != null)
					throw new InvalidOperationException("You cannot call Shutdown more than once.");
				// With an empty queue and no event loaded or running, no event is created and
				// Shutdown disposes at once, returning true.
				if (!IsIdle)
				_shutdownEvent = new ManualResetEvent(false);
			}
			
			if (_shutdownEvent != null && _dispatchingContext != null)
			{
				_dispatchingContext.Signal();
				// Returns false if the queue did not drain within timeout ms; disposal then drops
				// what is left.
				_result = _shutdownEvent.WaitOne(timeout);
			}

			Dispose(true);
			
			return _result;
			
		}

        public void Dispose(bool disposing)
        {
            IDispatchingContext context = null;
            lock (syncObj)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    // Events still queued are discarded, not delivered.
                    queue.Clear();
					context = _dispatchingContext;

					Error = null;
                }
            }
            // The context is removed outside the lock so that its own locking cannot deadlock with
            // this dispatcher.
            if(context != null)
                context.RemoveDispatcher(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }
	}
}
