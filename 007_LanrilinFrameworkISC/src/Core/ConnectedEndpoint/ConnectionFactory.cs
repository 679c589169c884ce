using System;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Direct;
using Lanrilin.Framework.ISC.Core.ConnectedEndpoint.Shared;


namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{

    /// <summary>
    /// Si occupa della creazione di una connection di tipo specifico,
	/// Se la connessione è di tipo diretto, l'istanza verrà creata e configurata.
	/// Nel caso della connessione di tipo condiviso (contesto multi-appdomain), viene
	/// usato un meccanismo alternativo, per costruire l'istanza nella giusta appdomain passata come parametro.
    /// </summary>
    public class ConnectionFactory
    {
        /// <summary>
        /// Crea la connessione per la parte server.
        /// </summary>
        /// <param name="localAddress">indirizzo spaziale TCP:host:port, dove al posto di ':' si usano anche ';' oppure ',', trailing spaceces is NOT allowed</param>
        /// <param name="maxBacklog">indica la dimensione massima del backlog, per ogni endpoint</param>
        /// <param name="disp">indica il dispatching della componente di logica</param>
        /// <param name="onConnected">event raised when a new connection is made</param>
        /// <param name="onDisconnected">event raised when a working connection closes</param>
        /// <param name="onRead">event raised when data arrives on a connected endpoint</param>
        /// <param name="extraData">Additional information to identify endpoints. If the endpoint is unidentified, by default its identifier is its address of connection.</param>
        public static IServerConnectionManager CreateServer(string localAddress, int maxBacklog, IDispatchingContext disp, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead, string extraData = null)
        {
            // The address string picks the kind of manager: direct, smart shared ("ShareEx") or
            // plain shared.
            var res = new TCPEndpointAddress(localAddress);
            IServerConnectionManager scm;
            if (res.IsDirect()) scm = new DirectConnectionManagerServer(maxBacklog);
            else
            {
                if (res.IsShareEx())
                {
                    scm = new SmartConnectionManagerServer(maxBacklog, extraData);
                }
                else
                {
                    scm = new SharedConnectionManagerServer(maxBacklog);
                    ((SharedConnectionManagerServer)scm).ExtraData = extraData == null ? "" : extraData;
                }
            }
            // Initialize runs after the manager-specific setup, so ExtraData is already set by
            // then.
            scm.Initialize(res, disp, onConnected, onDisconnected, onRead);
            return scm;
        }

        /// <summary>
        /// Crea la connessione per la parte client.
        /// </summary>
        /// <param name="remoteAddress">indirizzo spaziale TCP:host:port, dove al posto di ':' si usano anche ';' oppure ',', trailing spaceces is NOT allowed</param>
        /// <param name="disp">indica il dispatcher della componente di logica</param>
        /// <param name="onConnected">event raised when a new connection is made</param>
        /// <param name="onDisconnected">event raised when a working connection closes</param>
        /// <param name="onRead">event raised when data arrives on a connected endpoint</param>
        /// <param name="extraData">Additional information to identify endpoints. If the endpoint is unidentified, by default its identifier is its address of connection.</param>
        public static IClientConnectionManager CreateClient(string remoteAddress, IDispatchingContext disp, Action<IConnectedEndpoint> onConnected, Action<IConnectedEndpoint> onDisconnected, Action<IConnectedEndpoint, byte[]> onRead, string extraData = null)
        {
            var res = new TCPEndpointAddress(remoteAddress);
            IClientConnectionManager ccm;
            if (res.IsDirect()) ccm = new DirectConnectionManagerClient();
            else
            {
                if (res.IsShareEx())
                {
                    ccm = new SmartConnectionManagerClient(extraData);
                }
                else ccm = new SharedConnectionManagerClient();
            }
            ccm.Initialize(res, disp, onConnected, onDisconnected, onRead);
            return ccm;
        }
    }
}
