namespace Lanrilin.Framework.ISC.Messaging
{
	/// <summary>
	/// Defines the reach of an endpoint. Members are numbered in declaration order from zero
	/// (IntraProcess) upward, so appending is the only change that keeps existing values stable.
	/// </summary>
	public enum EndpointScope
	{
		/// <summary>
		/// In-process scope
		/// </summary>
		IntraProcess = 0,

		/// <summary>
		/// Cross-process scope in the same <see cref="ExecutionEnvironment"/>.EnvironmentHostName
		/// </summary>
		IntraNode,

		/// <summary>
		/// Cross-process, cross-node in the same subnetwork 
		/// </summary>
		IntraNetwork,

		/// <summary>
		/// Cross-process, cross-node, cross-network
		/// </summary>
		InterNetwork,

		/// <summary>
		/// Comes last, so it gets the value 4, above every real scope.
		/// </summary>
		Unknown
	}
}
