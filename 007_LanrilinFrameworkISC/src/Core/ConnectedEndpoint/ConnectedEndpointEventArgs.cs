using System;

namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    /// <summary>
    /// Parametri di un event connection di un endpoint.
    /// </summary>
    public class ConnectedEndpointEventArgs : EventArgs
    {
        public IConnectedEndpoint EndPoint
        {
            get;
            set;
        }
        public ConnectedEndpointEventArgs(IConnectedEndpoint ep)
        {
            EndPoint = ep;
        }
    }
}
