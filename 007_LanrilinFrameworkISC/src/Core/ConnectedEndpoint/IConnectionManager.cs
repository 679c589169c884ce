/*
 * Contract for a connection manager: Initialize it with an address, a dispatching context and
 * connect, disconnect and read callbacks, then Start, which returns TCP addresses, and Close.
 */
using Lanrilin.Framework.ISC.Core.Threading;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public interface IConnectionManager : System.IDisposable
    {
        void Initialize(TCPEndpointAddress address, IDispatchingContext disp,
            System.Action<IConnectedEndpoint> onConnected,
            System.Action<IConnectedEndpoint> onDisconnected,
            System.Action<IConnectedEndpoint, byte[]> onRead);

        TCPEndpointAddress[] Start();
        void Close();
    }
}
