namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
	/// <summary>
	/// Query status enumeration
	/// </summary>
	public enum QueryStatus
	{
		/// <summary>
		/// Query is disconnected
		/// </summary>
		Disconnected,

		/// <summary>
		/// Query is waiting
		/// </summary>
        Waiting,

		/// <summary>
		/// Query is connected
		/// </summary>
		Connected,

		/// <summary>
		/// Query is querying
		/// </summary>
        Querying
	}
}
