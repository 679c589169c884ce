namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
	/// <summary>
	/// Indicates the status of the remote collection
	/// </summary>
    public enum CollectionRemoteStatus
	{
		/// <summary>
		/// No remote process is attached to the remote collection
		/// </summary>
        Disconnected,
		/// <summary>
		/// A process is attached but did not yet provide the handshacke or the echo.
		/// </summary>
		Waiting,
		/// <summary>
		/// A process is attached to the remote collection and sent the handshake
		/// </summary>
		Connected,
		/// <summary>
		/// An operation is being performed from the remote collection to the remoted one
		/// </summary>
		Performing
	}
}
