/*
 * Internal states of a stateful subscriber, covering connection, synchronization and disconnection
 * phases.
 */
namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
	internal enum StatefulSubscriberEventStatus
	{
        Disconnected,
        Waiting,
				Connected,
        Synchronizing,
        Connecting,
        Disconnecting
	}
}
