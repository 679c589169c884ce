/*
 * Contract for cutting packets out of received text and supplying keep-alive text.
 */
using System.Text;

namespace Lanrilin.Magma.Common.SocketLib
{
    public interface IPacketBuilder
    {
        string BuildPacket(StringBuilder stringBuilder);
        string GetKeepAliveString();
    }
}
