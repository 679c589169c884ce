/*
 * Wraps a failure to open a connection, keeping the inner exception and, in HostName, the host
 * that was targeted.
 */
using System;

namespace Lanrilin.Common.Messaging.Exceptions
{
    public class OpenConnectionException : Exception
    {
        public string HostName { get; set; }

        public OpenConnectionException(string hostName, Exception innerException)
            : base("Could not open a connection", innerException)
        {
            HostName = hostName;
        }

    }
}
