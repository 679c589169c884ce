using System;

namespace Lanrilin.Framework.ISC.Core.Threading
{
	public class DispatcherEventArgs<T> : EventArgs
	{
		public T Data { get; set; }
		public DispatcherEventArgs(T data)
		{
			this.Data = data;
		}
	}

    /// <typeparam name="T">should be an interface</typeparam>
    public interface IEventDispatcher<T>
    {
        /// <summary>
        /// Send the specified event. For efficiency reasons, the event is cloned before.
        /// </summary>
        /// <param name="eventData">Cloneable object rapresenting the event</param>
        void Post(T eventData);
    }
}
