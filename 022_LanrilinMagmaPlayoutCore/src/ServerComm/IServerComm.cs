using System;
using System.ComponentModel;

// ReSharper disable once CheckNamespace
namespace Lanrilin.Magma.Playout.Core.ServerComm {
	/// <summary>
	/// Information related to the status of connection.
	/// </summary>
	public enum ConnectionStatusType {
		/// <summary>
		/// Device is disconnected.
		/// </summary>
		DISCONNECTED,

		/// <summary>
		/// Device is connecting.
		/// </summary>
		CONNECTING,

		/// <summary>
		/// Device is connected.
		/// </summary>
		CONNECTED,

		/// <summary>
		/// Device is disconnecting.
		/// </summary>
		DISCONNECTING
	}

	/// <summary>
	/// Delegate definition for asynchronous exceptions.
	/// </summary>
	/// <param name="sender">The object which raised the event.</param>
	/// <param name="exception">The exception handled.</param>
	public delegate void NotifyAsyncExceptionEventHandler(IServerComm sender, Exception exception);

	/// <summary>
	/// Delegate definition used to handle packet events.
	/// </summary>
	/// <param name="sender">The object raising the event.</param>
	/// <param name="sPacket">The packet associated with the event.</param>
	public delegate void NotifyPacketEventHandler(IServerComm sender, string sPacket);

	/// <summary>
	/// Defines an object capable of performing continuous communication with a remote device.
	/// </summary>
	/// <remarks>
	///	This interface was created by joining two little interfaces, 
	///	IServerCommInfo and IServerCommInputOutput. Each of them was judged of little use
	///	alone and often required both members. Different specialized interfaces can still 
	///	be built extending this one.
	/// </remarks>
	/// <version><![CDATA[1.00.01]]></version>
	public interface IServerComm : IDisposable, INotifyPropertyChanged {		
		/// <summary>
		/// Gets the <see cref="ConnectionStatusType">ConnectionStatusType</see> value 
		/// stating the current status of the graphic server object.
		/// </summary>
		ConnectionStatusType ConnectionStatus { get; }

		/// <summary>
		/// Gets or sets the COM port name (Of the form 'COMn' where n is from 1 to infinity).
		/// </summary>
		string Connection { get; set; }

		/// <summary>
		/// Event triggered when there is an exception during asynchronous
		///	send and receive operations.
		/// </summary>
		event NotifyAsyncExceptionEventHandler AsyncException;

		/// <summary>
		/// Event triggered when a packet is received.
		/// </summary>
		event NotifyPacketEventHandler PacketReceived;

		/// <summary>
		/// Event fired when a packet is correctly sent.
		/// </summary>
		event NotifyPacketEventHandler PacketSent;

		/// <summary>
		/// Attempts to open the communication port.
		/// </summary>
		/// <remarks>
		/// Since the instantiator defines the port in the constructor
		/// there are no parameters to be supplied.
		/// </remarks>
		void Connect();

		/// <summary>
		/// Close the communication port and performs all necessary cleanings,
		///	like stopping all asynchronous operations and disposing of
		///	unused resources.
		/// </summary>
		void Disconnect();

		/// <summary>
		/// Sends the packet synchronously.
		/// </summary>
		/// <param name="sPacket">The packet to be sent.</param>
		void Send(string sPacket);

		/// <summary>
		/// Activates the asynchronous waiting for an incoming packet.
		/// </summary>
		void Receive();
	}
}
