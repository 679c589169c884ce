/*
 * Keeps one client per located endpoint and partition of a service, and turns those clients'
 * events into partition-aware status changes and public events. Connect subscribes to the
 * locator's registration updates and calls Create, which locates endpoints, builds clients through
 * the abstract CreateClient, wires their events, stores them in _channels and connects them.
 * Client Disconnected and ConnectionFailed events remove and dispose the channel under syncObj,
 * and Disconnected then updates Status. Registration updates create clients for partitions that
 * have newly appeared. syncObj guards _channels and Status, while syncObjEvents serializes the
 * event handlers, and Dispose takes syncObjEvents before syncObj.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using static Lanrilin.Framework.ISC.Core.Configuration.Application;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    internal abstract class MultiConnectable<T> : IConnectable where T : class, ISerializable
    {
        /// <summary>
        /// Used both to locate endpoints in Create and as the source of RegistrationUpdate; Dispose
        /// checks it for null before unsubscribing.
        /// </summary>
        private ILocator _locator;

        #region Attributes
        /// <summary>
        /// True from Connect() until a full Disconnect without keepRegistered; it decides whether
        /// lost partitions become Waiting (a later registration update may recreate them) or
        /// Disconnected.
        /// </summary>
        private bool _attached = false;
        protected Logger _logger;
        /// <summary>
        /// Maps a ChannelKey (partition, endpoints and an IsConnected flag) to its client;
        /// ConnectedCount counts the keys flagged connected and drives the aggregate Status.
        /// </summary>
        protected Channels<IClient> _channels = new Channels<IClient>();
        protected T _prototype;
        protected object syncObj = new object();
        /// <summary>
        /// Every client event handler wired in Create runs inside this lock, as do the
        /// HandleDisconnected calls made by Disconnect, so handlers never run concurrently with one
        /// another.
        /// </summary>
        protected object syncObjEvents = new object();
        /// <summary>
        /// Called by Create once per served partition, with a fresh prototype from
        /// PartitionedMessage&lt;T&gt;.GetPrototype, an endpoint whose Identifier is already set,
        /// and Threading.InternalContext.
        /// </summary>
        protected abstract IClient CreateClient(PartitionedMessage<T> prototype, EndpointAddress endpoint, IDispatchingContext dispctx);
        #endregion Attributes

        #region Properties

        internal ThreadingInformation Threading { get; private set; }
        internal ServiceInformation Information { get; private set; }
        internal Status<ConnectableStatus> Status { get; private set; }
        internal ControlledConnectable Control { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// subject and prototype are required; partitions may be null. Status starts as
        /// Disconnected for all partitions, which is the only state Connect() accepts.
        /// </summary>
        internal MultiConnectable(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator)
        {
            _locator = locator;

            if (subject == null)
                throw new ArgumentNullException("subject");
            if (prototype == null)
                throw new ArgumentNullException("prototype");

            // Only the Family of this configuration is used, to build the threading information.
            ServiceConfiguration _configuration = ISCContext.Application.GetServiceConfiguration(scope, subject, family, null);
            Threading = new ThreadingInformation(_configuration.Family, dispctx);
            Information = new ServiceInformation(scope, subject, partitions, interfaces, ServiceBehavior.Exclusive, null, null);
            _prototype = prototype;

            Status = new Status<ConnectableStatus>();
            Status.ChangeStatus(ConnectableStatus.Disconnected, Information.Partitions, null);

            Control = new ControlledConnectable(Information, _locator);
            _logger = Logger.Get(string.Format("Connectable [{0}@{1}.{2}]", scope, subject, partitions == null ? "*" : String.Join(".", partitions)), this);
        }

        #endregion Constructors

        #region EventsHandler
        public event EventHandler<PartitionedEventArgs> Connected;
        public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;
        public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
        public event EventHandler<PartitionedEventArgs<Exception>> Error;

        /// <summary>
        /// Acts only when the key found for the sender has a partition; the public Connected event
        /// is raised outside syncObj so subscribers do not run while it is held.
        /// </summary>
        internal virtual void HandleConnected(object sender, EventArgs e)
        {
            ChannelKey key = null;

            lock (syncObj)
            {
                key = _channels.GetKeyOf((IClient)sender);
            }

            if (key.Partition != null)
            {
                _logger.WriteDebug("Received Connected Event on {0} endpoint {1}", key.Partition, String.Join("|", key.Endpoints.Select(ep => ep.ToString())));
                string[] eventInvolvedPartitions = Information.GetInvolvedPartitions(key.Partition);

                lock (syncObj)
                {
                    key.IsConnected = true;
                    // The aggregate Status becomes Connected as soon as one channel is flagged
                    // connected, not when all are.
                    if (_channels.ConnectedCount > 0)
                        Status.ChangeStatus(ConnectableStatus.Connected, eventInvolvedPartitions, key.Partition);
                }

                // notifico la connect anche sulle entità
                OnConnected(sender, key.Partition, eventInvolvedPartitions);
            }
        }

        /// <summary>
        /// The channel is removed and disposed inside the lock before the event is forwarded, so a
        /// later Connect(partition) finds no entry and builds a new client. Status is not changed
        /// here.
        /// </summary>
        internal virtual void HandleConnectionFailed(object sender, MessagingEventArgs<Exception> e)
        {
            ChannelKey key = null;

            lock (syncObj)
            {
                key = _channels.GetKeyOf((IClient)sender);

                if (key.Partition != null)
                    Destroy((IClient)sender);
            }

            if (key.Partition != null)
            {
                _logger.WriteDebug("Received ConnectionFailed Event on {0} endpoint {1}", key.Partition, String.Join("|", key.Endpoints.Select(ep => ep.ToString())));

                OnConnectionFailed(sender, key.Partition, e.Data);
            }
        }

        /// <summary>
        /// Destroy removes the channel first, so ConnectedCount no longer includes it. The
        /// partition goes to Waiting if still attached, else Disconnected. For example, with
        /// channels a and b connected, losing a only changes a's partition status; losing b as well
        /// moves the whole Status.
        /// </summary>
        internal virtual void HandleDisconnected(object sender, MessagingEventArgs<Exception> e)
        {
            ChannelKey key = null;

            lock (syncObj)
            {
                key = _channels.GetKeyOf((IClient)sender);

                if (key.Partition != null)
                    Destroy((IClient)sender);
            }

            if (key.Partition != null)
            {
                _logger.WriteDebug("Received Disconnected Event on {0} endpoint {1}", key.Partition, String.Join("|", key.Endpoints.Select(ep => ep.ToString())));

                string[] eventInvolvedPartitions = Information.GetInvolvedPartitions(key.Partition);
                // Captured before the flag is cleared, so the public Disconnected event fires only
                // for channels that had reported Connected; a client that drops before connecting
                // changes the status but raises no event.
                bool wasConnected = key.IsConnected;

                lock (syncObj)
                {
                    key.IsConnected = false;

                    Status.ChangePartitionStatus(_attached ? ConnectableStatus.Waiting : ConnectableStatus.Disconnected, eventInvolvedPartitions, key.Partition);
                    if (_channels.ConnectedCount == 0)
                        Status.ChangeStatus(_attached ? ConnectableStatus.Waiting : ConnectableStatus.Disconnected, eventInvolvedPartitions, key.Partition);
                }

                if (wasConnected)
                    OnDisconnected(sender, key.Partition, eventInvolvedPartitions, e.Data);
            }
        }

        internal virtual void HandleError(object sender, MessagingEventArgs<Exception> e)
        {
            ChannelKey key = null;

            lock (syncObj)
            {
                key = _channels.GetKeyOf((IClient)sender);
            }

            if (key.Partition != null)
            {
                _logger.WriteDebug("Received Error Event on {0} endpoint {1}", key.Partition, String.Join("|", key.Endpoints.Select(ep => ep.ToString())));

                OnError(sender, key.Partition, e.Data);
            }
        }

        /// <summary>
        /// Ignored after disposal, for deregistrations and for other subjects. With configured
        /// partitions {a,b,c}, an existing channel for a and a registration for {b,d}, the needed
        /// set is {b} and Create is called for it. Any exception is discarded, so nothing
        /// propagates back into the locator's event.
        /// </summary>
        internal virtual void HandleRegistrationUpdate(object sender, RegistrationChangedEventArgs<ServiceInformation> e)
        {
            try
            {
                lock (syncObj)
                {
                    if (Information == null || e.Status == RegistrationStatus.Deregistered || e.Registration.Subject != Information.Subject)
                        return;

                    _logger.WriteDebug("Handling registration update");

                    string[] currentPartitions;
                    // _channels itself is locked here in addition to syncObj while the current
                    // partitions are read.
                    lock (_channels)
                    {
                        currentPartitions = _channels.Select(item => item.Key.Partition).ToArray();
                    }

                    string[] needNewPartitions = e.Registration.Partitions.Intersection(Information.Partitions).Minus(currentPartitions);
                    if (needNewPartitions == null || needNewPartitions.Length == 0)
                        return;

                    _logger.WriteDebug("Upon registration update there's the need to create {0} client for partitions [{1}]", needNewPartitions.Length, String.Join(",", needNewPartitions));

                    Create(needNewPartitions);
                }
            }
            catch
            {
            }
        }
        #endregion EventsHandle

        #region Event Wrappers

        internal void OnConnected(object sender, string eventPartition, string[] involvedPartitions)
        {
            EventForwarder.Fire<PartitionedEventArgs>(Connected, sender, new PartitionedEventArgs(eventPartition, involvedPartitions));
        }
        internal void OnConnectionFailed(object sender, string eventPartition, Exception e)
        {
            // ConnectionFailed and Error derive the involved partitions from Information, whereas
            // Connected and Disconnected receive them from the caller.
            EventForwarder.Fire<PartitionedEventArgs<Exception>>(ConnectionFailed, sender, new PartitionedEventArgs<Exception>(e, eventPartition, Information.GetInvolvedPartitions(eventPartition), null));
        }
        internal void OnDisconnected(object sender, string eventPartition, string[] involvedPartitions, Exception e)
        {
            EventForwarder.Fire<PartitionedEventArgs<Exception>>(Disconnected, sender, new PartitionedEventArgs<Exception>(e, eventPartition, involvedPartitions, null));
        }
        internal void OnError(object sender, string eventPartition, Exception e)
        {
            EventForwarder.Fire<PartitionedEventArgs<Exception>>(Error, sender, new PartitionedEventArgs<Exception>(e, eventPartition, Information.GetInvolvedPartitions(eventPartition), null));
        }

        #endregion Event Wrappers

        #region Methods
        /// <summary>
        /// A null partitions array means every current channel. Each selected client is told to
        /// Disconnect under syncObj; a failure is reported through OnError and that entry is
        /// skipped. The successful entries are then passed to HandleDisconnected outside syncObj,
        /// with ex as the reason, and it removes, disposes and updates status.
        /// </summary>
        internal void Disconnect(bool keepRegistered, string[] partitions = null, Exception ex = null)
        {
            _logger.WriteDebug("Calling Disconnect");
            List<KeyValuePair<ChannelKey, IClient>> disconnectedEntries = new List<KeyValuePair<ChannelKey, IClient>>();
            lock (syncObj)
            {
                // se non mi viene passato quali partizioni disconnettere prendo tutti i channels (caso di fromService o stop)
                if (partitions == null)
                    partitions = _channels.Keys.Select(k => k.Partition).ToArray();

                // verifico se con questa chiamata stiamo disconnettendo tutte le partizioni
                bool disconnectingAll = _channels.All(c => partitions.Contains(c.Key.Partition));

                // se mi viene chiesto di non rimanere registrato e sono in attesa faccio la deregister degli eventi
                if (disconnectingAll && !keepRegistered && _attached)
                {
                    _locator.RegistrationUpdate -= HandleRegistrationUpdate;
                    _attached = false;
                }

                // With no channels there is nothing to disconnect; only the aggregate status is
                // reset, to Waiting if still attached.
                if (_channels.Count == 0)
                {
                    Status.ChangeStatus(_attached ? ConnectableStatus.Waiting : ConnectableStatus.Disconnected, Information.Partitions, null);
                    return;
                }

                // Iterates a snapshot, since entries are removed later by HandleDisconnected.
                foreach (var item in _channels.Where(c => partitions.Contains(c.Key.Partition)).ToArray())
                {
                    try
                    {
                        // effettuo la disconnect del client
                        item.Value.Disconnect();
                        // segno l'entry come disconnessa
                        disconnectedEntries.Add(item);

                        _logger.WriteDebug("Called Disconnect on {0} endpoint {1}", item.Key.Partition, String.Join("|", item.Key.Endpoints.Select(ep => ep.ToString())));
                    }
                    catch (Exception e)
                    {
                        OnError(this, item.Key.Partition, new ClientDistroyException(Information.Subject, item.Key.Partition, item.Key.Endpoints[0], e));
                    }
                }
            }
            //dopo il lock non faccio altre removeAt perchè l'handle disconnetted lo fa già.
            foreach (var item in disconnectedEntries)
            {
                lock (syncObjEvents)
                {
                    HandleDisconnected(item.Value, new MessagingEventArgs<Exception>(ex));
                }
            }
        }

        /// <summary>
        /// Allowed only from Disconnected and throws ObjectDisposedException after Dispose. If the
        /// locator finds nothing, Create returns false but the object stays subscribed and Waiting,
        /// so a later registration update can still create the clients.
        /// </summary>
        public bool Connect()
        {
            if (Information == null)
                throw new ObjectDisposedException("Connectable");

            if (Status.Current != ConnectableStatus.Disconnected)
                throw new InvalidStatusException(Status.Current.ToString(), "Connect");

            _logger.WriteDebug("Calling Connect");
            lock (syncObj)
            {
                _locator.RegistrationUpdate += HandleRegistrationUpdate;
                _attached = true;

                Status.ChangeStatus(ConnectableStatus.Waiting, Information.Partitions, null);
                return Create(Information.Partitions);
            }
        }

        /// <summary>
        /// Has no status check and does not subscribe to registration updates; returns true at once
        /// if a channel for the partition already exists.
        /// </summary>
        public bool Connect(string partition)
        {
            lock (syncObj)
            {
                if (_channels.FirstOrDefault(c => c.Key.Partition == partition).Value != null)
                    return true;

                _logger.WriteDebug("Creating a new channel for reconnect partition {0}", partition);
                return Create(new[] { partition });
            }
        }

        public void Disconnect()
        {
            if (Information == null)
                throw new ObjectDisposedException("Connectable");

            // Disconnects every channel and drops the registration subscription.
            Disconnect(false);
        }

        #endregion Methods

        #region Privates
        /// <summary>
        /// Expects syncObj to be held by the caller. First throws if the client is not in
        /// _channels, which is why Create checks membership with Any before calling. A Dispose
        /// failure is reported as a ClientDistroyException through HandleError.
        /// </summary>
        private void Destroy(IClient connectable)
        {
            if (_channels.Count == 0) return;

            var entry = _channels.First(c => c.Value == connectable);

            try
            {
                _channels.Remove(entry.Key);
                entry.Value.Dispose();
                _logger.WriteDebug("Called Dispose on {0} endpoint {1}. Channels are now {2} and connected are {3}", entry.Key.Partition, entry.Key.Endpoints[0], _channels.Count, _channels.ConnectedCount);
            }
            catch (Exception e)
            {
                HandleError(entry.Value, new MessagingEventArgs<Exception>(new ClientDistroyException(Information.Subject, entry.Key.Partition, entry.Key.Endpoints[0], e)));
            }
        }

        /// <summary>
        /// Returns false only when the locator finds no endpoint; otherwise it returns true even if
        /// every client creation failed. Each endpoint's partitions that are not involved in the
        /// requested ones are skipped.
        /// </summary>
        private bool Create(string[] partitions)
        {
            ServiceEndpoint[] localizations = _locator.Locate(Information.Scope, Information.Subject, partitions, Information.Interfaces);
            if (localizations == null || localizations.Length == 0)
            {
                _logger.WriteDebug("Create for {0} didn't find a suitable service", Information.Subject);
                return false;
            }

            _logger.WriteDebug("Trying to create the clients. Eps are [{0}]", localizations.Length);

            foreach (var localization in localizations)
            {
                foreach (var partition in localization.Partitions)
                {
                    if (PartitionHelper.GetInvolved(partition, partitions) == null)
                    {
                        _logger.WriteDebug("No involved partitions found for {0} in {1}", partition, String.Join(",", localization.Partitions));
                        continue;
                    }

                    IClient c = null;
                    try
                    {
                        // The located endpoint is cloned so that setting Identifier does not alter
                        // it for the other partitions it serves. For scope "s", subject "x",
                        // partition "p" the identifier is "s/x.p/" followed by the interfaces; for
                        // partition "*" it is "s/x/" followed by the interfaces.
                        EndpointAddress _ep = (EndpointAddress)localization.Endpoint.Clone();
                        _ep.Identifier = partition == "*" ? string.Format("{0}/{1}/{2}", Information.Scope, Information.Subject, Information.Interfaces) : string.Format("{0}/{1}.{2}/{3}", Information.Scope, Information.Subject, partition, Information.Interfaces);

                        c = CreateClient(PartitionedMessage<T>.GetPrototype(_prototype), _ep, Threading.InternalContext);
                        // The handlers pass the captured client c rather than the event sender, so
                        // GetKeyOf looks up exactly the instance stored in _channels.
                        c.Connected += (object sender, EventArgs args) => { lock (syncObjEvents) { HandleConnected(c, args); } };
                        c.ConnectionFailed += (object sender, MessagingEventArgs<Exception> args) => { lock (syncObjEvents) { HandleConnectionFailed(c, args); } };
                        c.Disconnected += (object sender, MessagingEventArgs<Exception> args) => { lock (syncObjEvents) { HandleDisconnected(c, args); } };
                        c.Error += (object sender, MessagingEventArgs<Exception> args) => { lock (syncObjEvents) { HandleError(c, args); } };

                        if (c is IControllable)
                            Control.Attach((IControllable)c);

                        _logger.WriteDebug("Client created on {0} endpoint {1}", partition, _ep);

                        // Added before Connect so that events raised during or right after Connect
                        // can find the channel key.
                        _channels.Add(new ChannelKey(partition, new EndpointAddress[] { _ep }), c);

                        _logger.WriteDebug("New channel created on {0} endpoint {1}", partition, _ep);

                        c.Connect();

                        _logger.WriteDebug("Called Connect on {0} endpoint {1}. Channels are now {2} and connected are {3}", partition, _ep, _channels.Count, _channels.ConnectedCount);
                    }
                    catch (Exception e)
                    {
                        // The failure is reported first; the client is destroyed only if it had
                        // already been added to _channels.
                        HandleError(c, new MessagingEventArgs<Exception>(new ClientCreateException(Information.Subject, partition, localization.Endpoint, e)));
                        if (c != null && _channels.Any(ch => ch.Value == c))
                            Destroy(c);
                    }
                }
            }
            return true;
        }
        #endregion Privates

        #region IDisposable
        /// <summary>
        /// Returns early once Information is null, so repeated calls do nothing, and Dispose(false)
        /// from the finalizer does nothing. Locks are taken as syncObjEvents then syncObj, the same
        /// order the event handlers use. Nulling the properties afterwards makes Connect() and
        /// Disconnect() throw ObjectDisposedException and makes registration updates return at
        /// once.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Information == null)
                    return;

                lock (syncObjEvents)
                {
                    lock (syncObj)
                    {
                        if (_locator != null)
                            _locator.RegistrationUpdate -= HandleRegistrationUpdate;

                        // Iterates a copy, since _channels is cleared right after; entries with a
                        // null client are skipped.
                        _channels.ToList().ForEach(c => { if (c.Value != null)  c.Value.Dispose(); });
                        _channels.Clear();
                    }
                }

                Information = null;
                Threading = null;
                Control = null;
                Status = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~MultiConnectable()
        {
            Dispose(false);
        }
        #endregion IDisposable
    }
}
