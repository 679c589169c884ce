/*
 * Server-side manager: OnConnectRequest returns Defer, Accept or Deny;
 * FinishPendingConnection(accept) yields the endpoint; Flush takes an endpoint.
 */
using System;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public interface IServerConnectionManager : IConnectionManager
    {
        Func<ConnectPendingAction> OnConnectRequest
        {
            get;
            set;
        }

        IConnectedEndpoint FinishPendingConnection(bool accept);

        void Flush(IConnectedEndpoint ep);
    }
}
