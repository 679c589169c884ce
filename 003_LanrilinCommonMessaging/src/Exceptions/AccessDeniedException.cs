/*
 * Wraps an inner exception under the fixed message "Access denied".
 */
using System;

namespace Lanrilin.Common.Messaging.Exceptions
{
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(Exception innerException)
            : base("Access denied", innerException)
        {
        }

    }
}
