/*
 * Wraps a MultiSubscriber and raises its connection, error and message events again on a
 * dispatcher attached to the dispatching context, adding automatic reconnection. A disconnect that
 * carries an exception turns automatic reconnection on and retries that partition after 3 seconds
 * on a task. While reconnection is on, a failed connect schedules another retry in place of
 * raising ConnectionFailed. Only Disconnect() turns it off. Statistics are fed by the inner
 * subscriber directly, not through the dispatcher.
 */
using System;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Core;
using System.Collections.Concurrent;
using Lanrilin.Framework.Logging;
using System.Threading;
using System.Threading.Tasks;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;


namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    [Monitorable("Subscriber", "The Subscriber class", MonitorLevelTypes.Framework, "Framework.Subscriber")]
    public class Subscriber<T> : IConnectable, IDisposable 
        where T : class, ISerializable {

        /// <summary>
        /// Set by a disconnect that carries an exception and cleared only by the public
        /// Disconnect(). Pending retry tasks check it after their delay.
        /// </summary>
        private bool _isAutomaticallyReconnecting = false;

        protected Logger _logger = null;

        private MultiSubscriber<T> _subscriber = null;

        [Monitorable("Name", "The service name", MonitorLevelTypes.Framework, "Framework.Subscriber.Name")]
        public string Name { get; private set; }

        [Monitorable("ServiceInformation", "The service information", MonitorLevelTypes.Framework, "Framework.Subscriber.ServiceInformation")]
        public ServiceInformation Information { get { return _subscriber == null ? null : _subscriber.Information; } }

        internal ThreadingInformation Threading { get { return _subscriber == null ? null : _subscriber.Threading; } }

        [Monitorable("Status", "The subscriber's status", MonitorLevelTypes.Framework, "Framework.Subscriber.Status")]
        public Status<ConnectableStatus> Status {
            get;
            private set;
        }

        public ControlledConnectable Control { get { return _subscriber == null ? null : _subscriber.Control; } }


        [Monitorable("Statistics", "The subscriber's statistics", MonitorLevelTypes.Framework, "Framework.Subscriber.Statistics")]
        public SubscriberStatistics Statistics {
            get;
            private set;
        }

        public event EventHandler<PartitionedEventArgs> Connected;
        public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed;
        public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
        public event EventHandler<PartitionedEventArgs<Exception>> Error;
        public event EventHandler<PartitionedEventArgs<T>> Message;

        internal virtual void HandleSubscribed(object sender, PartitionedEventArgs e) {
            OnSubscribed(sender, e);
        }
        internal virtual void HandleSubscriptionFailed(object sender, PartitionedEventArgs<Exception> e) {
            // With reconnection on, each failure schedules a new 3-second retry, so retries keep
            // going until a connect succeeds, Disconnect() clears the flag, or disposal clears
            // _subscriber.
            if (!_isAutomaticallyReconnecting)
                OnSubscriptionFailed(sender, e);
            else
                Task.Factory.StartNew(() => {
                    if (_logger != null)
                        _logger.WriteDebug("Trying to reconnect automatically after connection failed");
                    Thread.Sleep(3000); 
                    if (_subscriber != null && _isAutomaticallyReconnecting) _subscriber.Connect(e.EventPartition);
                    });
        }
        internal virtual void HandleUnsubscribed(object sender, PartitionedEventArgs<Exception> e) {
            // Disconnected is raised every time. Only a disconnect without an exception leaves
            // reconnection alone.
            OnUnsubscribed(sender, e);
            if (e.Data != null)
            {
                _isAutomaticallyReconnecting = true;
                Task.Factory.StartNew(() =>
                    {
                        if (_logger != null)
                            _logger.WriteDebug("Trying to reconnect automatically after disconnected");
                        Thread.Sleep(3000);
                        if (_subscriber != null && _isAutomaticallyReconnecting) _subscriber.Connect(e.EventPartition);
                    });
            }
        }
        internal virtual void HandleError(object sender, PartitionedEventArgs<Exception> e) {
            OnError(sender, e);
        }
        internal virtual void HandleMessage(object sender, PartitionedEventArgs<T> e) {
            OnMessage(sender, e);
        }
        
        protected virtual void OnSubscribed(object sender, PartitionedEventArgs e) {
            // Every On* method hands its event to the dispatcher together with the logger and a
            // label. These are the calls that the internal subclass reaches without creating a
            // dispatcher.
            EventForwarder.Forward(Threading.Dispatcher, Connected, sender, e, _logger, "Subscriber.Subscribed");
        }

        protected virtual void OnSubscriptionFailed(object sender, PartitionedEventArgs<Exception> e) {
            EventForwarder.Forward(Threading.Dispatcher, ConnectionFailed, sender, e, _logger, "Subscriber.SubscriptionFailed");
        }

        protected virtual void OnUnsubscribed(object sender, PartitionedEventArgs<Exception> e) {
            EventForwarder.Forward(Threading.Dispatcher, Disconnected, sender, e, _logger, "Subscriber.Unsubscribed");
        }
        protected virtual void OnError(object sender, PartitionedEventArgs<Exception> e) {
            EventForwarder.Forward(Threading.Dispatcher, Error, sender, e, _logger, "Subscriber.Error");
        }
        protected virtual void OnMessage(object sender, PartitionedEventArgs<T> e) {
            EventForwarder.Forward(Threading.Dispatcher, Message, sender, e, _logger, "Subscriber.Message");
        }

        /// <summary>
        /// Runs from Create before _logger is set. Dispatcher errors are raised as Error directly,
        /// not through the dispatcher, with null partition data.
        /// </summary>
        protected virtual void CreateDispatcher() {
            Threading.Dispatcher = EventForwarder.AttachDispatcher(Threading.Context, "Subscriber/"+Information.Subject);
            Threading.Dispatcher.Error += (sender, e)
                => EventForwarder.Fire(Error, sender, new PartitionedEventArgs<Exception>(e.Error, null, null));
        }
        
        /// <summary>
        /// Used by the stateful subscriber's two-step disconnect. Unlike Disconnect(), it leaves
        /// the automatic reconnection flag as it is.
        /// </summary>
        internal void Disconnect(bool keepRegistered, string[] partitions = null, Exception ex = null) {
            _subscriber.Disconnect(keepRegistered, partitions, ex);
        }

        /// <summary>
        /// Takes the locator and the interface from the caller. It sets no Name and does not
        /// register with monitoring.
        /// </summary>
        internal Subscriber(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator) {
            Create(scope, subject, partitions, prototype, interfaces, family, dispctx, locator);
        }


        public Subscriber(string scope, string subject, string[] partitions, T prototype, string family, IDispatchingContext dispctx) {
            Create(scope, subject, partitions, prototype, ServiceInterface.Publish, family, dispctx, ISCContext.ServiceLocator);
            Name = string.Concat(string.Format("Subscriber [{0}@{1}.{2}]", scope, subject, (partitions == null ? "*" : string.Join(".", partitions))), "_", GetHashCode());
            ISCContext.Monitoring.Add(new TaggedMembersExposer(this), "Subscriber");
        }

        private void Create(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator) {
            _subscriber = new MultiSubscriber<T>(scope, subject, partitions, prototype, interfaces, family, dispctx, locator);

            _subscriber.Connected += HandleSubscribed;
            _subscriber.ConnectionFailed += HandleSubscriptionFailed;
            _subscriber.Disconnected += HandleUnsubscribed;
            _subscriber.Error += HandleError;
            _subscriber.Message += HandleMessage;
            
            // Built from the inner subscriber's status data. Statistics attach to the inner
            // events, so they count messages even when no one listens to Message here.
            Status = new Status<ConnectableStatus>(_subscriber.Status.Data);
            Statistics = new SubscriberStatistics();
            _subscriber.Message += Statistics.HandleMessage<T>;
            _subscriber.Status.Changed += Statistics.HandleStatusChanged;

            CreateDispatcher();
            
            _logger = Logger.Get(string.Format("Subscriber [{0}@{1}.{2}]", scope, subject, (partitions == null ? "*" : string.Join(".", partitions))), this);
        }

        public bool Connect() {
            return _subscriber.Connect();
        }

        public bool Connect(string partition) {
            return _subscriber.Connect(partition);
        }

        public void Disconnect() {
            // The flag is cleared first, so pending retry tasks see it false after their delay and
            // skip the reconnect.
            _isAutomaticallyReconnecting = false;
            _subscriber.Disconnect();
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Removes itself from monitoring, then detaches and disposes the dispatcher before
                // disposing the inner subscriber. Clearing _subscriber also stops any retry task
                // that is still pending.
                ISCContext.Monitoring.Remove(this);
                if (Threading?.Dispatcher != null) {
                    EventForwarder.DetachDispatcher(Threading.Context, Threading.Dispatcher);
                    Threading.Dispatcher.Dispose();
                }
                if (Threading != null) Threading.Dispatcher = null;
                if (_subscriber != null) _subscriber.Dispose();
                _subscriber = null;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Subscriber() {
            Dispose(false);
        }
    }
}
