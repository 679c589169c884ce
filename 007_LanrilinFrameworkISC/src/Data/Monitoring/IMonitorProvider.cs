using Lanrilin.Framework.Monitoring;

namespace Lanrilin.Framework.ISC.Data.Monitoring
{
	/// <summary>
	/// Interface for a monitor provider
	/// </summary>
	public interface IMonitorProvider
	{
		/// <summary>
		/// Creates a monitor indipendently by the config
		/// </summary>
		/// <returns>The created monitor</returns>
		IMonitor CreateMonitor();
	}
}
