namespace Lanrilin.Framework.ISC.Core.Threading
{
    /// <summary>
    /// Represents the method that is used as the central event receiver.
    /// </summary>
    /// <param name="eventData">The event posted</param>
    public delegate void EventReceiver<T>(T eventData);
}
