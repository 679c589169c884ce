/*
 * Contract for turning a StringBuilder into a packet string and supplying a keep-alive string.
 */
using System.Text;

namespace Lanrilin.Common.Messaging.Connection
{
    public interface IPacketBuilder
    {
        string BuildPacket(StringBuilder stringBuilder);
        string GetKeepAliveString();
    }
}
