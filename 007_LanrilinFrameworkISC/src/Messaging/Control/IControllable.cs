using System;

namespace Lanrilin.Framework.ISC.Messaging.Control
{
	/// <summary>
	/// Exposes control commands to a service and lets any component send them.
	/// </summary>
	public interface IControllable
	{
		event EventHandler<ControllableEventArgs<ControlCommand>> ControlCommand;
		
		/// <summary>
		/// Requests the service instance, or any interested component, to execute a
		/// <see cref="ControlCommand"/>.
		/// </summary>
		/// <param name="command">The command to execute</param>
		void SendCommand(ControlCommand command);
	}
}
