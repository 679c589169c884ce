using System;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
	/// <summary>
	/// Blocking counterpart of IConnectable's connect and disconnect. Both calls block the caller,
	/// for at most the given timeout in milliseconds. If exitIfNotAvailable is false, Connect keeps
	/// trying while the server is inactive, until the timeout runs out.
	/// </summary>
	interface ISynchronousConnectable : IDisposable
	{
		///<summary>
		/// Attempts the synchroymous form of the <see cref="Connected"/> connection to the server
		/// specified. It either blocks the caller until the connection is established
		/// or the specified timeout in milliseconds expires
		///</summary>
		///<param name="timeout">Connection timout in milliseconds</param>
		///<param name="exitIfNotAvailable">Whether to exit if the service is not currently available (server not active) or to insist</param>
		///<returns>
		///	Returns true if the connection has been established, false in case of timeout
		///</returns>
		bool Connect(int timeout, bool exitIfNotAvailable = false);

		///<summary>
		/// Attempts the disconnection to the server
		/// specified. It either blocks the caller until the connection is closed
		/// or the specified timeout in milliseconds expires
		///</summary>
		///<param name="timeout">Disconnection timeout in milliseconds</param>
		void Disconnect(int timeout);
	}
}
