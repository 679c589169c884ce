/*
 * Exception thrown by JogShuttle.StartAcquisition with a readable message for a failed device
 * start.
 */
using System;

namespace Lanrilin.Magma.Playout.Devices.Entities
{
    public class JogShuttleException : Exception
    {
        public JogShuttleException( string message ) : base( message )
        {
        }
    }
}
