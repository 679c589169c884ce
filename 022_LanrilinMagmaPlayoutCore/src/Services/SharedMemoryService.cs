/*
 * SharedMemoryService wraps a SendToSMM instance to push key/value strings to hosts registered
 * over UDP or TCP. Each RegisterHost overload adds the host to the manager, records the protocol
 * and host name in registeredHosts and logs it; UnregisterAll and Dispose replay that list to
 * remove the hosts before the manager is cleaned up. Every operation logs a failure with its stack
 * trace and rethrows, so callers still receive the exception.
 */
using System;
using System.Collections.Generic;
using Lanrilin.Framework.Logging;
using Lanrilin.Magma.Playout.Core.Services.Messages;
using SharedMemoryManager = Vizrt.VizCommunication.SendToSMM;

namespace Lanrilin.Magma.Playout.Core.Services
{
    public class SharedMemoryService : ISharedMemoryService, IDisposable
    {
        private SharedMemoryManager sharedMemoryManager;
        private Lanrilin.Framework.Logging.Logger logger;
        /// <summary>
        /// Stores only the protocol and host, not the port or comm port, so hosts are later removed
        /// by name alone; registering the same host twice adds two entries.
        /// </summary>
        private readonly List<Tuple<SharedMemoryProtocolType, string>> registeredHosts = new List<Tuple<SharedMemoryProtocolType, string>>();

        #region Constructor, Dispose
        public SharedMemoryService()
        {
            logger = Lanrilin.Framework.Logging.Logger.Get("SharedMemoryService");
            sharedMemoryManager = new SharedMemoryManager();
        }
        #endregion

        #region RegisterHost
        public void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host)
        {
            try
            {
                // A protocol other than Udp or Tcp matches no case: nothing is added to the
                // manager, yet the host is still recorded and logged.
                switch (sharedMemoryProtocolType)
                {
                    case SharedMemoryProtocolType.Udp:
                        sharedMemoryManager.AddUdpHost(host);
                        break;

                    case SharedMemoryProtocolType.Tcp:
                        sharedMemoryManager.AddTcpHost(host);
                        break;
                }

                // Reached only after the add returned, so a host whose add threw is not recorded.
                registeredHosts.Add(new Tuple<SharedMemoryProtocolType, string>(sharedMemoryProtocolType, host));
                logger.WriteInfo("Registration: protocol {0}, host {1}", sharedMemoryProtocolType, host);
            }
            catch (Exception e)
            {
                logger.WriteError("Error occured during host registration, stack trace: {0}", e.StackTrace);
                // throw without an operand rethrows the original exception with its stack trace
                // intact.
                throw;
            }
        }

        /// <summary>
        /// Same flow as the host-only overload; the port goes to the manager and the log but not
        /// into registeredHosts.
        /// </summary>
        public void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host, int port)
        {
            try
            {
                switch (sharedMemoryProtocolType)
                {
                    case SharedMemoryProtocolType.Udp:
                        sharedMemoryManager.AddUdpHost(host, port);
                        break;

                    case SharedMemoryProtocolType.Tcp:
                        sharedMemoryManager.AddTcpHost(host, port);
                        break;
                }

                registeredHosts.Add(new Tuple<SharedMemoryProtocolType, string>(sharedMemoryProtocolType, host));
                logger.WriteInfo("Registration: protocol {0}, host {1}, port {2}", sharedMemoryProtocolType, host, port);
            }
            catch (Exception e)
            {
                logger.WriteError("Error occured during host registration, stack trace: {0}", e.StackTrace);
                throw;
            }
        }

        public void RegisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host, int port, int commPort)
        {
            try
            {
                switch (sharedMemoryProtocolType)
                {
                    case SharedMemoryProtocolType.Udp:
                        sharedMemoryManager.AddUdpHost(host, port, commPort);
                        break;

                    case SharedMemoryProtocolType.Tcp:
                        sharedMemoryManager.AddTcpHost(host, port, commPort);
                        break;
                }

                registeredHosts.Add(new Tuple<SharedMemoryProtocolType, string>(sharedMemoryProtocolType, host));
                logger.WriteInfo("Registration: protocol {0}, host {1}, port {2}, commPort {3}", sharedMemoryProtocolType, host, port, commPort);
            }
            catch (Exception e)
            {
                logger.WriteError("Error occured during host registration, stack trace: {0}", e.StackTrace);
                throw;
            }
        }
        #endregion

        #region UnregisterAll
        public void UnregisterAll()
        {
            // Each entry goes through UnregisterHost, so if one removal throws, the loop stops and
            // Clear is skipped, leaving all entries in the list.
            foreach (var rh in registeredHosts)
            {
                UnregisterHost(rh.Item1, rh.Item2);
            }

            registeredHosts.Clear();
        }
        #endregion

        #region UnregisterHost
        public void UnregisterHost(SharedMemoryProtocolType sharedMemoryProtocolType, string host)
        {
            try
            {
                switch (sharedMemoryProtocolType)
                {
                    case SharedMemoryProtocolType.Udp:
                        sharedMemoryManager.RemoveUdpHost(host);
                        break;

                    case SharedMemoryProtocolType.Tcp:
                        sharedMemoryManager.RemoveTcpHost(host);
                        break;
                }

                logger.WriteInfo("Host {0} correctly unregistered", host);
            }
            catch (Exception e)
            {
                logger.WriteError("Error occured during host unregistration, stack trace: {0}", e.StackTrace);
                throw;
            }
        }
        #endregion

        #region Send
        public void Send(string key, string value)
        {
            try
            {
                // The info line is written only once the manager's Send has returned without
                // throwing.
                sharedMemoryManager.Send(key, value);
                logger.WriteInfo("Data sending: key {0}, value {1}", key, value);
            }
            catch (Exception e)
            {
                logger.WriteError("Error occured during message sending, stack trace: {0}", e.StackTrace);
                throw;
            }
        }

        public void Send<TKey, TMessageContext>(MessageBase<TKey, TMessageContext> message) where TMessageContext : IMessageContext
        {
            // Reading message.Value runs OnGetValue now, so the value reflects the context at send
            // time.
            Send(message.Key, message.Value);
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // Nulling the manager after Cleanup makes a second Dispose do nothing.
            if (sharedMemoryManager != null)
            {
                // Hosts are removed first, while the manager is still usable.
                UnregisterAll();

                sharedMemoryManager.Cleanup();
                sharedMemoryManager = null;
            }
        }
        #endregion
    }
}
