namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
	/// <summary>
	/// Enum of all statuses of the service
	/// </summary>
	public enum ServiceStatus
	{
		/// <summary>
		/// Service is inactive
		/// </summary>
		Inactive,

		/// <summary>
		/// Service is active
		/// </summary>
		Active
	}
}
