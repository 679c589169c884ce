using System;

namespace Lanrilin.Framework.ISC.Data
{
    /// <summary>
    /// Argomenti dell'evento di errore.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// L'errore.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// Costruisce una struttura <c>ErrorEventArgs</c>
        /// </summary>
        public ErrorEventArgs(Exception error)
        {
            // Error stays settable after construction, so a handler can replace the exception
            // before other handlers see it.
            Error = error;
        }
    }
}
