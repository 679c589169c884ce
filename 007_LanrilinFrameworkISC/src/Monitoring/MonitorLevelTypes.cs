namespace Lanrilin.Framework.Monitoring
{
	/// <summary>
	/// Level of a monitored member: statistics for operators, for debugging, extended debug data,
	/// and the framework's own structure (services, endpoints, collections).
	/// </summary>
	public enum MonitorLevelTypes
	{
		Management = 1,
		Debug = 2,
		ExtendedDebugData = 3,
		Framework = 4
	}
}
