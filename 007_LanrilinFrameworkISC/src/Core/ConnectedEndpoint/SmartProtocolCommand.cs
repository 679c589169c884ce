namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public enum SmartProtocolCommand : byte
    {
        None = 0
    };
}
