/*
 * Declares a trace sink that takes a level, a numeric id and a format string with arguments.
 */
using System.Diagnostics;

namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{
    public interface IMessageProgressLogger
    {
        void Write(TraceEventType level, int id, string format, params object[] args);
    }
}
