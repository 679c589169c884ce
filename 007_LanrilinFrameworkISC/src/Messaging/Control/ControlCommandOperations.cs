namespace Lanrilin.Framework.ISC.Messaging.Control
{
    /// <summary>
    /// Operations carried by control commands. Values follow declaration order, so insert new
    /// operations only at the end.
    /// </summary>
    public enum ControlCommandOperations
    {
        /// <summary>
        /// Request the service to be activated
        /// </summary>
        Activate,
		
        /// <summary>
        /// Request the service to be deactivated
        /// </summary>
        Deactivate,
		
        /// <summary>
        /// Asks whether the action is admitted at the moment (signalling data that may have been exchanged afterwards it has been stated
        /// that the request would have been admitted)
        /// </summary>
        ProbeRequest,
		
        /// <summary>
        /// Response to a <see cref="ProbeRequest"/>
        /// </summary>
        ProbeResponse,
		
        /// <summary>
        /// Requests the service to shutdown at the moment it is received
        /// </summary>
        Shutdown,
    }
}
