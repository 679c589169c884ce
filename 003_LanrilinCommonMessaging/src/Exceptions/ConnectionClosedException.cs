/*
 * Wraps an inner exception under a fixed timeout message for a closed connection.
 */
using System;

namespace Lanrilin.Common.Messaging.Exceptions
{
    public class ConnectionClosedException : Exception
    {
        public ConnectionClosedException(Exception innerException)
            : base("Connection has reached the timeout!", innerException)
        {
        }

    }
}
