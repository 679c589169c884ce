namespace Lanrilin.Magma.Playout.Core.Plugins
{
	using ComponentModel.Factory;
	using GraphicServers;


	/// <summary>
	/// Kind of event raised through the application context to plugins.
	/// </summary>
	public enum ApplicationEventType
	{
		GraphicOnAir,
		GraphicServerCommand,
		Custom
	}

	/// <summary>
	/// Stage of an application event, letting subscribers act before, during or after the work.
	/// </summary>
	public enum ApplicationEventStep
	{
		/// <summary>
		/// In this step the GraphicOnAirApplicationEvent has not yet being send
		/// Subscriber can alter informations before being sent.
		/// </summary>
		Prepare,	
		
		/// <summary>
		/// Work has being start (at GraphicServers level) but not yet completed.
		/// </summary>
		Doing,

		/// <summary>
		/// GraphicServers done the work.
		/// </summary>
		Done
	}
}
