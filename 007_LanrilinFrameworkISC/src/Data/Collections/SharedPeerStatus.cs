namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Defines the status of a shared peer
	/// </summary>
	public enum SharedPeerStatus
	{
		/// <summary>
		/// The peer is disconnected
		/// </summary>
		Disconnected = 0,

		/// <summary>
		/// The peer is connected
		/// </summary>
		Connected = 1,

		/// <summary>
		/// The connection to the peer failed
		/// </summary>
		ConnectionFailed = 2,

		/// <summary>
		/// The peer is aligning
		/// </summary>
		Aligning = 4
	}
}
