namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
	/// <summary>
	/// Requester status enumeration
	/// </summary>
	public enum RequesterStatus
	{
		/// <summary>
		/// Requester is disconnected
		/// </summary>
		Disconnected,

		/// <summary>
		/// Requester is waiting
		/// </summary>
        Waiting,

		/// <summary>
		/// Requester connected
		/// </summary>
		Connected,

		/// <summary>
		/// The requester is requesting a remote peer
		/// </summary>
        RequestPending
	}
}
