/*
 * Connects a client to a shared-port server. Initialize rejects a direct address, keeps the path,
 * and connects to the direct base with sharedOnConnected in place of the caller's handler. Once
 * connected, the path is serialized and sent as the first message, and then the caller's
 * onConnected runs.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Shared
{
    using Threading;
    using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
    using System;

    public class SharedConnectionManagerClient : DirectConnectionManagerClient
    {
        private string path;
        private Action<IConnectedEndpoint> onConnected;
        public override void Initialize(TCPEndpointAddress address, IDispatchingContext disp,
            Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead)
        {
            if (address.IsDirect())
                throw new ISCException(logger, "Attempt to initialize a client connection for a shared port server with a direct address:{0}", address.ToString());
            this.path = address.Path;
            this.onConnected = onConnected;
            base.Initialize(address.DirectBase(), disp, sharedOnConnected, onDisconnected, onRead);
        }

        private void sharedOnConnected(IConnectedEndpoint ep)
        {
            // The path must go out before any other data, because SharedConnectionManagerServer
            // reads the first data on a new connection as the path that picks the receiving
            // instance.
            if (ep != null)
                ep.Send(ISCContext.Serializer.Serialize(path));
            onConnected(ep);
        }
    }
}
