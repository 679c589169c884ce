/*
 * Forwards progress messages, with their level, id and format arguments, to the "Core" logger,
 * which is looked up on each write.
 */
using Lanrilin.Framework.Logging;
using System.Diagnostics;

namespace Lanrilin.Magma.Playout.Core.Messaging.Listener
{
    public class StandardMessageProgressLogger : IMessageProgressLogger
    {
        private static Logger Log { get => Logger.Get("Core"); }

        public void Write(TraceEventType level, int id, string format, params object[] args)
        {
            Log.Write(level, id, format, args);
        }

    }

}
