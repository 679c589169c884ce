/*
 * Declares a disposable service that registers and unregisters hosts under a UDP or TCP protocol.
 * It sends either raw key-value strings or typed messages whose context implements
 * IMessageContext.
 */
using System;
using Lanrilin.Magma.Playout.Core.Services.Messages;

namespace Lanrilin.Magma.Playout.Core.Services
{
    public interface ISharedMemoryService : IDisposable
    {
        void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host);

        void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host, int port);

        void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host, int port,
            int commPort);

        /// <summary>
        /// Unregistering takes only the protocol and host, with no port, unlike the fuller
        /// RegisterHost overloads.
        /// </summary>
        void UnregisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host);

        void UnregisterAll();

        void Send(string key, string value);

        void Send<TKey, TMessageContext>(MessageBase<TKey, TMessageContext> message)
            where TMessageContext : IMessageContext;
    }

}
