namespace Lanrilin.Framework.ISC.Data.Command
{
	/// <summary>
    /// Defines the conflict status of the shared command message for a collection
	/// </summary>
    public enum SharedCommandStatus
    {
		/// <summary>
        /// Notification for the client that was connected as the command has arrived to the collection host
		/// </summary>
        Notify,
		/// <summary>
        /// Notification for the client that was connected as the command has arrived to the collection host and committed
		/// </summary>
        Confirmed,
		/// <summary>
        /// Command to the collection host as the command has not been committed on the master due to version conflict
		/// </summary>
        Perform,
	}
}
