using System;
namespace Lanrilin.Framework.ISC.Core.Threading
{
    /// <summary>
    /// Represents the methods for dispatching EventDispatcherRequests
    /// </summary>
    public interface IEventDispatcher<T> : IDisposable
              where T : class, ICloneable
    {
        /// <summary>
        /// Post a request
        /// </summary>
        /// <param name="eventData"></param>
        void Post(T eventData);
        /// <summary>
        /// Shuts down the dispatcher.
        /// Once called, the object is unusable
        /// </summary>
        /// <returns>Returns true if the shutdown was cleanly. Returns false if the dispatcher was forced to abort</returns>
        bool Shutdown(int timeout);
    }
}
