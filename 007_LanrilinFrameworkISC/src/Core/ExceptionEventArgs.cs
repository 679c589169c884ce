/*
 * Wraps one exception as event data; ISCContext.NotifyException passes it to Thrown handlers.
 */
using System;

namespace Lanrilin.Framework.ISC.Core
{
    public class ExceptionEventArgs : EventArgs 
    {
        public Exception Exception { get; private set; }

        public ExceptionEventArgs(Exception ex)
        {
            this.Exception = ex;
        }
    }
}
