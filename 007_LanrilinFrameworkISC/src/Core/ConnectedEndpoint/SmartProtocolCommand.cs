/*
 * Byte-sized command codes; Ok, value 0, is the only member.
 */
namespace Lanrilin.Framework.ISC.Core.ConnectedEndpoint
{
    public enum SmartProtocolCommand : byte
    {
        Ok = 0
    };
}
