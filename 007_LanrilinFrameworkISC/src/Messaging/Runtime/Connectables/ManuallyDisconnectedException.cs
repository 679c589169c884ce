/*
 * Exception type with no message or data of its own; callers tell it apart only by its type.
 */
using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    public class ManuallyDisconnectedException : Exception
    {
        public ManuallyDisconnectedException()
        {
        }
    }
}
