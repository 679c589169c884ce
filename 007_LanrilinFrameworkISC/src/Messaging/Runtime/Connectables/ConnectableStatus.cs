/*
 * Connection state of a connectable: disconnected, waiting or connected.
 */
namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    public enum ConnectableStatus
    {	
        Disconnected,
		
        Waiting,
		
        Connected
	}
}
