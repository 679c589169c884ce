using System;
using Lanrilin.Magma.Common.SocketLib;
using Lanrilin.Magma.Playout.Core.GraphicServers;

namespace Lanrilin.Magma.Playout.Core.ServerComm
{
    internal static class ServerCommFactory
    {
        #region Public members
        internal static IServerComm Create(GraphicServer.EngineType engine, string sConnection, IPacketBuilder packetBuilder)
        {
            IServerComm lowLevelComm = null;
            
            // The prefixes are case-sensitive. An unrecognised scheme returns null, so callers
            // must check the result.
            if (sConnection.StartsWith("tcp://"))
            {
                lowLevelComm = new OneSocketServerComm(engine, sConnection, packetBuilder);
            }
            else if (sConnection.StartsWith("ampq://"))
            {
                lowLevelComm = new RabbitMQServerComm(engine, sConnection, packetBuilder);
            }
            
            return lowLevelComm;
        }

        #endregion
    }
}
