/*
 * Client-side connection manager; its Start takes a flag for connect retries.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public interface IClientConnectionManager : IConnectionManager
    {
        TCPEndpointAddress[] Start(bool useConnectRetry);
    }
}
