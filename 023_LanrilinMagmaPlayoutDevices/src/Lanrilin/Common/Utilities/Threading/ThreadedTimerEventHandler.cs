/*
 * Handler signature for timer events, receiving the sender and ThreadedTimerEventArgs.
 */
namespace Lanrilin.Common.Utilities.Threading
{
    public delegate void ThreadedTimerEventHandler(object sender, ThreadedTimerEventArgs e);
}
