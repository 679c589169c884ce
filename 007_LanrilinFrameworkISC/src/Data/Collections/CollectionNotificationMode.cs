namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Defines how the collection notifies its changes
	/// </summary>
	public enum CollectionNotificationMode
	{
		/// <summary>
		/// Notifications are deferred
		/// </summary>
		Deferred,

		/// <summary>
		/// Notifications are raised synchronously
		/// </summary>
		Synchronous
	}
}
