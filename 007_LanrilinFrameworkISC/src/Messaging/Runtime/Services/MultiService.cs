/*
 * Serves one subject on several endpoint and partition pairs by creating one server per pair. The
 * constructor reads the service configuration, builds ServiceInformation and a ControlledService,
 * and calls the abstract CreateService for every pair, keeping each server in _channels under a
 * ChannelKey. Start runs every server, drops those that fail, marks the service Active and
 * registers it; an Active registration role fires Control.OnActivate, whose Activated handler
 * calls Registerer.Activate. Pause deregisters and disconnects clients but keeps the servers, so a
 * later Start only re-registers. Shutdown and Dispose end the object, after which Information is
 * null and every public operation throws ObjectDisposedException; syncObj guards the channels,
 * status and registration throughout.
 */
using static Lanrilin.Framework.ISC.Core.Configuration.Application;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
    /// <summary>
    /// T is the payload type; each server gets a PartitionedMessage wrapper built from the
    /// prototype.
    /// </summary>
    internal abstract class MultiService<T> : IService, IDisposable
        where T : class, ISerializable
    {
        protected Logger _logger;
        protected T _prototype;
        /// <summary>
        /// Set by Register and replaced by Activate and Deactivate; null means the service is not
        /// registered.
        /// </summary>
        protected Locator.IRegistration _registration;

        internal ServiceInformation Information { get; private set; }
        internal ThreadingInformation Threading { get; private set; }

        internal Status<ServiceStatus> Status { get; private set; }
        protected Channels<IServer> _channels = new Channels<IServer>();
        /// <summary>
        /// True only between Pause and the next Start; while set, SendCommand does nothing and
        /// Shutdown still stops the servers.
        /// </summary>
        protected Boolean _paused = false;

        protected object syncObj = new object();
        /// <summary>
        /// Separate from syncObj so connection callbacks run one at a time without waiting on Start
        /// or Pause.
        /// </summary>
        protected object syncObjEvents = new object();

        internal MultiService(
                Locator.IRegisterer registerer,
                String scope,
                String subject,
                String[] partitions,
                T prototype,
                ServiceInterface interfaces,
                ServiceBehavior behavior,
                EndpointAddress[] endpoints,
                string family,
                IDispatchingContext dispctx)
        {
            if (subject == null)
                throw new ArgumentNullException("subject");

            // The configured endpoints, not the endpoints argument, decide which servers Create
            // builds.
            ServiceConfiguration service = ISCContext.Application.GetServiceConfiguration(scope, subject, family, endpoints);

            this.Threading = new ThreadingInformation(service.Family, dispctx);
            this.Information = new ServiceInformation(scope, subject, partitions, interfaces, behavior, endpoints, registerer);

            _prototype = prototype;

            Status = new Status<ServiceStatus>();
            // Inactive starts with every declared partition, which after the constructor's
            // defaulting is at least "*".
            Status.ChangeStatus(ServiceStatus.Inactive, Information.Partitions);

            this.Control = new ControlledService(Information);
            this.Control.Activated += HandleActivated;
            // Activate and deactivate calls on the registerer are driven from the control object
            // rather than from Start and Pause directly.
            this.Control.Deactivating += HandleDeactivating;
            
            _logger = Logger.Get(String.Format("Service [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : String.Join(".", partitions)), this);

            // Every failure inside Create is logged per pair; it throws only when no server at all
            // could be built.
            Create(scope, subject, partitions, prototype, interfaces, behavior, service.Endpoints);
        }

        public event EventHandler<CancelPartitionedEventArgs<EndpointAddress>> AcceptingConnection;
        public event EventHandler<PartitionedEventArgs<Exception>> Error;

        internal void HandleAcceptingConnection(object sender, CancelMessagingEventArgs<EndpointAddress> e)
        {
            // Connections are refused while the status is not Active or after Dispose has cleared
            // Status.
            e.Cancel = Status == null || (Status.Current != ServiceStatus.Active);
            if (e.Cancel)
                return;

            // The sender is the server that raised the event, so its key yields the partition to
            // report to subscribers.
            ChannelKey channelKey = _channels.GetKeyOf((IServer)sender);
            CancelPartitionedEventArgs<EndpointAddress> args = new CancelPartitionedEventArgs<EndpointAddress>(e.Data, channelKey.Partition, Information.GetInvolvedPartitions(channelKey.Partition));
            OnAcceptingConnection(sender, args);
            // A subscriber that sets Cancel refuses the connection on that server.
            e.Cancel = args.Cancel;
        }

        internal void HandleError(object sender, MessagingEventArgs<Exception> e)
        {
            // An error raised after Dispose is dropped.
            if (Information == null)
                return;

            ChannelKey channelKey = _channels.GetKeyOf((IServer)sender);
            _logger.WriteDebug("Received Error Event on {0} endpoint {1}", channelKey.Partition, String.Join(",", (channelKey.Endpoints).Select(ep => ep.ToString())));
            OnError(sender, channelKey.Partition, e.Data);
        }

        internal void HandleActivated(object sender, ControllableEventArgs<ServiceInformation> e)
        {
            _registration = Information.Registerer.Activate(_registration);
        }

        internal void HandleDeactivating(object sender, ControllableEventArgs<ServiceInformation> e)
        {
            _registration = Information.Registerer.Deactivate(_registration);
        }

        internal void OnAcceptingConnection(object sender, CancelPartitionedEventArgs<EndpointAddress> e)
        {
            EventForwarder.Fire<CancelPartitionedEventArgs<EndpointAddress>>(AcceptingConnection, sender, e);
        }

        internal void OnError(object sender, string eventPartition, Exception e)
        {
            EventForwarder.Fire<PartitionedEventArgs<Exception>>(Error, sender, new PartitionedEventArgs<Exception>(e, eventPartition, Information.GetInvolvedPartitions(eventPartition)));
        }

        #region Internal Implementations

        /// <summary>
        /// The endpoints are recomputed from the running servers before registering, because Start
        /// may have replaced or removed some.
        /// </summary>
        private void Register()
        {
            try
            {
                Locator.IRegistration registration = null;

                lock (syncObj)
                {
                    Information.Endpoints.Clear();
                    Information.Endpoints[Information.Interfaces] = _channels.GetAllEndpoints();
                    _registration = Information.Registerer.Register(Information);
                    // A null registration leaves the service Active but unregistered, and no
                    // activation follows.
                    if (_registration == null)
                        return;

                    registration = _registration;
                }
                
                // Activation is raised outside the lock, and only when the registerer grants the
                // Active role.
                if (registration.Role == Locator.RegistrationRole.Active)
                    this.Control.OnActivate(this, null);
            }
            catch (Exception ex)
            {
                // On any failure the service is paused, which deregisters and disconnects, before
                // the error is wrapped and rethrown.
                this.Pause();
                throw new ServiceActivateException(Information.Subject, ex);
            }
        }

        private void Deregister()
        {
            Information.Registerer.Deregister(_registration);
        }

        /// <summary>
        /// Builds one server for each configured endpoint and each partition, so two endpoints and
        /// three partitions give six servers.
        /// </summary>
        private void Create(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints)
        {
            foreach (EndpointAddress ep in endpoints)
            {
                foreach (string partition in Information.Partitions)
                {
                    try
                    {
                        EndpointAddress epToUse = (EndpointAddress)ep.Clone();
                        // Example: scope "s", subject "q", partition "p1" gives identifier
                        // "s/q.p1/" followed by the Interfaces value; the wildcard partition drops
                        // the ".p1" part.
                        epToUse.Identifier = partition == "*" ? String.Format("{0}/{1}/{2}", scope, subject, Information.Interfaces) : String.Format("{0}/{1}.{2}/{3}", scope, subject, partition, Information.Interfaces);
                        IServer server = CreateService(PartitionedMessage<T>.GetPrototype(_prototype), epToUse, Threading.InternalContext);
                        // The handler passes the captured server, not the event sender, so the
                        // channel lookup finds the right key.
                        server.AcceptingConnection += (sender, args) => { lock (syncObjEvents) { HandleAcceptingConnection(server, args); } };
                        if (server is IControllable)
                            Control.Attach((IControllable)server);

                        _channels.Add(new ChannelKey(partition, new[] { epToUse }), server);
                        _logger.WriteDebug("Created on {0} endpoint {1}", partition, epToUse);
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteWarning("Part of a service creation on {0}/{1}.{2} failed on endpoint {3}: {4}", scope, subject, partition, ep.ToString(), ex.Message);
                    }
                }
            }

            // Partial failures are tolerated, but a service with no servers cannot exist.
            if (_channels.Count == 0)
                throw new ServiceCreateException(subject);
        }

        protected abstract IServer CreateService(PartitionedMessage<T> prototype, EndpointAddress endpoint, IDispatchingContext dispctx);
        
        internal ControlledService Control { get; set; }
        /// <summary>
        /// Only servers that are also IClient receive the command; others are skipped silently.
        /// </summary>
        internal void SendCommand(ControlCommand command)
        {
            if (_paused)
                return;

            // Throws unless Active, but returns silently first when paused.
            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.ToString(), "SendCommand");

            lock (syncObj)
            {
                foreach (KeyValuePair<ChannelKey, IServer> pair in _channels)
                {
                    try
                    {
                        if (pair.Value is IClient)
                        {
                            ((IControllable)pair.Value).SendCommand(command);
                            _logger.WriteDebug("Called SendCommand on {0} endpoint {1}", pair.Key.Partition, pair.Key.Endpoints);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing server is reported through Error and the loop goes on to the
                        // rest.
                        this.OnError(this, pair.Key.Partition, new ISCException("One service SendCommand on subject {0}.{1} failed on endpoint {2}", ex, Information.Subject, pair.Key.Partition, pair.Key.Endpoints));
                    }
                }
            }
        }

        internal void SendCommand(String partition, ControlCommand command)
        {
            if (_paused)
                return;

            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.ToString(), "SendCommand");

            // Example: with Partitions ["a"], partition "b" throws here, while "*" partitions make
            // the service handle any requested partition.
            if (!Information.IsHandled(partition))
                throw new ISCException("SendCommand failed on subject {0}.{1} since such partition it's not handled", Information.Subject, partition);

            // This loop runs without taking syncObj, unlike the overload above.
            foreach (IPublisher<PartitionedMessage<T>> channel in _channels.GetChannelOf(partition))
            {
                try
                {
                    if (channel is IClient)
                    {
                        ((IControllable)channel).SendCommand(command);
                        _logger.WriteDebug("Called SendCommand on {0} endpoint {1}", partition, channel);
                    }
                }
                catch (Exception ex)
                {
                    this.OnError(this, partition, new ISCException("One service SendCommand on subject {0}.{1} failed", ex, Information.Subject, partition));
                }
            }
        }

        /// <summary>
        /// The servers stay created and bound, so Start can resume by registering again without
        /// restarting them.
        /// </summary>
        internal void Pause()
        {
            if (Information == null)
                throw new ObjectDisposedException("Service");

            lock (syncObj)
            {
                _paused = true;
                // Uses the partitions of the surviving channels, which can be fewer than the
                // declared ones.
                Status.ChangeStatus(ServiceStatus.Inactive, _channels.GetAllPartitions());

                if (_registration != null)
                    Deregister();

                foreach (IServer channel in _channels.Values)
                    channel.DisconnectAll();
            }
        }

        public void Start()
        {
            if (Information == null)
                throw new ObjectDisposedException("Service");

            lock (syncObj)
            {
                // A resumed service re-registers here and the check below then returns, so servers
                // are not started twice.
                if (Status.Current == ServiceStatus.Inactive && _paused)
                {
                    _paused = false;
                    Status.ChangeStatus(ServiceStatus.Active, Information.Partitions);
                    this.Register();
                }

                if (Status.Current != ServiceStatus.Inactive)
                    return;

                List<ChannelKey> toBeRemoved = new List<ChannelKey>();
                foreach (KeyValuePair<ChannelKey, IServer> pair in _channels)
                {
                    try
                    {
                        // Start returns the endpoints actually bound, which replace the configured
                        // ones in the key and feed Register.
                        pair.Key.Endpoints = pair.Value.Start();
                        _logger.WriteDebug("Service Started on {0} endpoint {1}", pair.Key.Partition, String.Join("|", (pair.Key.Endpoints).Select(e => e.ToString())));
                    }
                    catch (Exception ex)
                    {
                        toBeRemoved.Add(pair.Key);
                        // The error names the first endpoint of the key, which each channel key
                        // has from Create.
                        OnError(this, pair.Key.Partition, new PartialServiceActivateException(Information.Subject, pair.Key.Partition, pair.Key.Endpoints[0], ex));
                    }
                }
                // Failed servers are removed after the loop because _channels cannot be changed
                // while it is enumerated.
                _channels.RemoveAll(toBeRemoved);

                if (_channels.Count == 0)
                    throw new ServiceActivateException(Information.Subject);

                // Only partitions with a running server are reported Active.
                Status.ChangeStatus(ServiceStatus.Active, _channels.GetAllPartitions());
                this.Register();
            }
        }

        /// <summary>
        /// If the service was never started, it only disposes. Otherwise it deregisters before
        /// stopping the servers, so the locator stops routing to them first. A failing server is
        /// reported and the others still shut down. The object is always disposed afterwards,
        /// outside the lock.
        /// </summary>
        public void Shutdown(Int32 timeout, Boolean waitForCompletion = true)
        {
            if (Information == null)
                throw new ObjectDisposedException("Service");

            lock (syncObj)
            {
                // Runs for an Active service and also for a paused one, whose status is Inactive
                // but whose servers are still created.
                if (Status.Current != ServiceStatus.Inactive || _paused)
                {
                    Status.ChangeStatus(ServiceStatus.Inactive, Information.Partitions);

                    // A paused service was already deregistered by Pause.
                    if (!_paused)
                        this.Deregister();

                    foreach (KeyValuePair<ChannelKey, IServer> pair in _channels)
                    {
                        try
                        {
                            pair.Value.Shutdown(timeout, waitForCompletion);
                            _logger.WriteDebug("Called Shutdown on {0} endpoint {1}", pair.Key.Partition, String.Join("|", (pair.Key.Endpoints).Select(e => e.ToString())));
                        }
                        catch (Exception ex)
                        {
                            OnError(this, pair.Key.Partition, new PartialServiceShutdownException(Information.Subject, pair.Key.Partition, pair.Key.Endpoints[0], ex));
                        }
                    }
                }
            }
            // Dispose deregisters again if _registration is still set and clears every field.
            this.Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A null Information means Dispose already ran, which makes repeated calls
                // harmless.
                if (Information == null)
                    return;

                lock (syncObj)
                {
                    // The list copy lets the channels be cleared right after disposing each
                    // server.
                    _channels.ToList().ForEach(c => { if (c.Value != null) c.Value.Dispose(); });
                    _channels.Clear();
                }

                if (_registration != null)
                    Information.Registerer.Deregister(_registration);

                // Clearing these fields marks the object as disposed for every public method.
                Information = null;
                Threading = null;
                Status = null;
                Control = null;
                _registration = null;
            }
        }

        public void Dispose()
        {
             Dispose(true);
             GC.SuppressFinalize(this);
        }

        ~MultiService()
        {
            // Passes false, so the finalizer releases nothing and touches no other object.
            Dispose(false);
        }

        #endregion Internal Implementations
    }
}
