using System;
namespace Lanrilin.Framework.ISC.Core.Threading
{

    /// <summary>
    /// A dispatching context holds several event dispatchers. Signal asks it to examine the queue,
    /// and Shutdown takes a timeout.
    /// </summary>
    public interface IDispatchingContext : IDisposable
    {
        /// <summary>
        /// Add a dispatcher
        /// </summary>
        /// <param name="dispatcher"></param>
        void AddDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class,ICloneable;
        /// <summary>
        /// Remove a dispatcher
        /// </summary>
        /// <param name="dispatcher"></param>
        void RemoveDispatcher<T>(IEventDispatcher<T> dispatcher) where T : class,ICloneable;
        /// <summary>
        /// Signal that the queue must be examined for messages
        /// </summary>
        void Signal();
        void Shutdown(int timeout);
    }
}
