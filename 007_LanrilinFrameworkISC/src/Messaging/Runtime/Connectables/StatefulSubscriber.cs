/*
 * Pairs a publish-side subscriber with a query client on the same scope, subject and partitions,
 * so that live messages for each partition line up with a snapshot queried from a checkpoint. A
 * partition reaches Connected only after both sides report connected: whichever report comes first
 * marks it Connecting and resets its state, and the second promotes it. While a partition is
 * Connecting or Synchronizing, live messages are queued. When the query ends, only queued messages
 * newer than the newest snapshot item are replayed. Disconnects also take two steps: one side's
 * report asks the other side to disconnect, and the second report completes it. The per-partition
 * dictionaries are guarded by syncObj, and each deferred list is also locked on itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Control;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Messaging.Locator;
using Lanrilin.Framework.ISC.Messaging.Runtime.Connectables.Statistics;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.Monitoring.Exposers;
using Lanrilin.Framework.Monitoring;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    [Monitorable("StatefulSubscriber", "The StatefulSubscriber class", MonitorLevelTypes.Framework, "Framework.StatefulSubscriber")]
    internal class StatefulSubscriber<TCheckpoint, T> : IConnectable, IDisposable
        where T        : class, IAlignable
        where TCheckpoint : class, ISerializable, new() {
        protected Logger _logger;
        [Monitorable("Subscriber", "The subscriber that receives the messages", MonitorLevelTypes.Framework, "Framework.StatefulSubscriber.Subscriber")]
        private InternalSubscriber<T> _subscriber;
        [Monitorable("QueryClient", "The query client used to align", MonitorLevelTypes.Framework, "Framework.StatefulSubscriber.QueryClient")]
        private InternalQueryClient<TCheckpoint, T> _queryClient;
        /// <summary>
        /// Internal per-partition state, kept apart from the public Status. An entry is created by
        /// the first connected report and removed when the second disconnect report arrives, or
        /// when a still-Connecting partition loses one side.
        /// </summary>
        private Dictionary<string, StatefulSubscriberEventStatus> _eventPartitionStatus { get; set; }

        /// <summary>
        /// Live messages received while a partition is Connecting or Synchronizing, in arrival
        /// order. The list is replaced with an empty one on every first connected report.
        /// </summary>
        private Dictionary<string, List<PartitionedEventArgs<T>>> _deferedQueue = new Dictionary<string, List<PartitionedEventArgs<T>>>();
        /// <summary>
        /// Highest LastUpdated ticks seen among snapshot items for each partition, starting at -1.
        /// For example, snapshot items with ticks 100 and 250 leave 250, so a deferred message with
        /// ticks 200 is dropped and one with ticks 300 is replayed.
        /// </summary>
        private Dictionary<string, long> _lastSynchronized = new Dictionary<string, long>();
        private object syncObj = new object();

        internal ThreadingInformation Threading { get { return _subscriber == null ? null : _subscriber.Threading; } }

        internal ServiceInformation Information { get { return _subscriber == null ? null : _subscriber.Information; } }

        public Status<StatefulSubscriberEventStatus> Status {
            get;
            private set;
        }

        public ControlledConnectable Control { get { return _subscriber == null ? null : _subscriber.Control; } }

        public SubscriberStatistics Statistics {
            get;
            private set;
        }

        public event EventHandler<PartitionedEventArgs> Connected;
        /// <summary>
        /// Attaches only to the inner subscriber, so connection failures of the query client are
        /// not raised through this event.
        /// </summary>
        public event EventHandler<PartitionedEventArgs<Exception>> ConnectionFailed {
            add { _subscriber.ConnectionFailed += value; }
            remove { _subscriber.ConnectionFailed -= value; }
        }
        public event EventHandler<PartitionedEventArgs<Exception>> Disconnected;
        /// <summary>
        /// One handler receives errors from both the subscriber and the query client.
        /// </summary>
        public event EventHandler<PartitionedEventArgs<Exception>> Error {
            add {
                _subscriber.Error += value;
                _queryClient.Error += value;
            }
            remove {
                _subscriber.Error -= value;
                _queryClient.Error -= value;
            }
        }
        public event EventHandler<PartitionedEventArgs> Reset;
        public event EventHandler<PartitionedEventArgs> SynchronizationDiscard {
            add { _queryClient.Discard += value; }
            remove { _queryClient.Discard -= value; }
        }
        public event EventHandler<PartitionedEventArgs<T>> SynchronizationEnd;
        public event EventHandler<PartitionedEventArgs<Exception>> SynchronizationFailed;
        public event EventHandler<CancelPartitionedEventArgs> SynchronizationStart;
        public event EventHandler<PartitionedEventArgs<T>> Message;

        /// <summary>
        /// The two connected reports can arrive in either order. For example, if the subscriber
        /// reports first, the partition has no entry and becomes Connecting with an empty queue and
        /// a watermark of -1; the query client's report then finds Connecting and raises Connected.
        /// A repeated report on a Connected partition sends it back to Connecting and discards its
        /// queue.
        /// </summary>
        internal virtual void HandleSubscribed(object sender, PartitionedEventArgs e) {
            lock (syncObj) {
                if (_eventPartitionStatus.ContainsKey(e.EventPartition) && _eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Connecting) {
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Connected;
                    Status.ChangeStatus(StatefulSubscriberEventStatus.Connected, e.InvolvedPartitions, e.EventPartition);
                    OnConnected(sender, e);
                } else {
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Connecting;
                    _deferedQueue[e.EventPartition] = new List<PartitionedEventArgs<T>>();
                    _lastSynchronized[e.EventPartition] = -1;
                }
            }
        }

        internal virtual void HandleUnsubscribed(object sender, PartitionedEventArgs<Exception> e) {
            lock (syncObj) {
                // Synchronizing only raises SynchronizationFailed and keeps the state. Connecting
                // means the other side never connected, so the entry is dropped quietly.
                // Disconnecting means this is the second report, which completes the disconnect.
                // Any other state becomes Disconnecting and waits for the query client's report.
                if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Synchronizing) 
                    OnSynchronizationFailed(sender, e);
                else if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Connecting)
                    _eventPartitionStatus.Remove(e.EventPartition);
                else if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Disconnecting)
                {
                    _eventPartitionStatus.Remove(e.EventPartition);
                    // The enum cast converts by underlying numeric value, so the subscriber's
                    // ConnectableStatus members must line up with StatefulSubscriberEventStatus
                    // for the copied partition and overall status to make sense.
                    Status.ChangePartitionStatus((StatefulSubscriberEventStatus)_subscriber.Status.EventPartitions[e.EventPartition], e.InvolvedPartitions, e.EventPartition);
                    if (Status.Current != (StatefulSubscriberEventStatus)_subscriber.Status.Current)
                        Status.ChangeStatus((StatefulSubscriberEventStatus)_subscriber.Status.Current, e.InvolvedPartitions, e.EventPartition);
                    OnUnsubscribed(sender, e);
                }
                else
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Disconnecting;
            }
            // Runs outside the lock. It asks the query client to drop the same partition and
            // passes the original exception on, with keepRegistered set when the subscriber itself
            // is Waiting.
            if(_queryClient.Status.Current == QueryStatus.Connected || _queryClient.Status.Current == QueryStatus.Querying)
                _queryClient.Disconnect(_subscriber.Status.Current == ConnectableStatus.Waiting, new []{e.EventPartition}, e.Data);
        }

        /// <summary>
        /// Mirrors HandleSubscribed for the query client, so either side's connected report can be
        /// the first or the second one.
        /// </summary>
        internal virtual void HandleQueryConnected(object sender, PartitionedEventArgs e) {
            lock (syncObj) {
                if (_eventPartitionStatus.ContainsKey(e.EventPartition) && _eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Connecting) {
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Connected;
                    Status.ChangeStatus(StatefulSubscriberEventStatus.Connected, e.InvolvedPartitions, e.EventPartition);
                    OnConnected(sender, e);
                } else {
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Connecting;
                    _deferedQueue[e.EventPartition] = new List<PartitionedEventArgs<T>>();
                    _lastSynchronized[e.EventPartition] = -1;
                }
            }
        }

        /// <summary>
        /// Mirrors HandleUnsubscribed. The partition and overall status are copied from the query
        /// client, and afterwards the subscriber is asked to disconnect if it is still Connected.
        /// </summary>
        internal virtual void HandleQueryDisconnected(object sender, PartitionedEventArgs<Exception> e) {
            lock (syncObj) {
                if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Synchronizing)
                    OnSynchronizationFailed(sender, e);
                else if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Connecting)
                    _eventPartitionStatus.Remove(e.EventPartition);
                else if (_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Disconnecting)
                {
                    _eventPartitionStatus.Remove(e.EventPartition);
                    Status.ChangePartitionStatus((StatefulSubscriberEventStatus)_queryClient.Status.EventPartitions[e.EventPartition], e.InvolvedPartitions, e.EventPartition);
                    if (Status.Current != (StatefulSubscriberEventStatus)_queryClient.Status.Current)
                        Status.ChangeStatus((StatefulSubscriberEventStatus)_queryClient.Status.Current, e.InvolvedPartitions, e.EventPartition);
                    OnUnsubscribed(sender, e);
                }
                else
                    _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Disconnecting;
            }
            if (_subscriber.Status.Current == ConnectableStatus.Connected)
                _subscriber.Disconnect(_queryClient.Status.Current == QueryStatus.Waiting, new[] { e.EventPartition }, e.Data);
        }

        internal virtual void HandleSynchronizationEnd(object sender, PartitionedEventArgs<T> e) {
            // The state is checked before taking the lock, so an end that arrives outside
            // synchronization is ignored.
            if (_eventPartitionStatus[e.EventPartition] != StatefulSubscriberEventStatus.Synchronizing)
                return;
            lock (syncObj) {
                // The replay runs while syncObj is held and before the state turns Connected, so
                // HandleMessage blocks on the lock during the replay, and newer live messages
                // cannot overtake the deferred ones.
                ConsumeAllDeferred(sender, e.EventPartition);
                _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Connected;
                Status.ChangeStatus(StatefulSubscriberEventStatus.Connected, e.InvolvedPartitions, e.EventPartition);
            }
            OnSynchronizationEnd(sender, e);
        }

        internal virtual void HandleSynchronzationMessage(object sender, PartitionedEventArgs<T> e) {
            if (_eventPartitionStatus[e.EventPartition] != StatefulSubscriberEventStatus.Synchronizing)
                return;
            lock (syncObj) {
                // Raises the watermark used by ConsumeAllDeferred, and each snapshot item is then
                // raised as an ordinary Message.
                _lastSynchronized[e.EventPartition] = Math.Max(e.Data.LastUpdated.Ticks, _lastSynchronized[e.EventPartition]);
            }
            OnMessage(sender, e);
        }

        internal virtual void HandleSynchronzationStart(object sender, CancelPartitionedEventArgs<TCheckpoint> e) {
            // A synchronization can start only on a Connected partition. Listeners of
            // SynchronizationStart can also cancel it, and the state becomes Synchronizing only if
            // neither cancels.
            e.Cancel |= !(_eventPartitionStatus[e.EventPartition] == StatefulSubscriberEventStatus.Connected);
            if (e.Cancel)
                return;
            OnSynchronizationStart(sender, e);
            if (e.Cancel) return;
            lock (syncObj) {
                _eventPartitionStatus[e.EventPartition] = StatefulSubscriberEventStatus.Synchronizing;
            }
        }

        internal virtual void HandleMessage(object sender, PartitionedEventArgs<T> message) {
            StatefulSubscriberEventStatus statusCheck;
            // Reading the state and deferring happen under one lock, so a message cannot land in
            // the queue after ConsumeAllDeferred has drained it.
            lock (syncObj) {
                statusCheck = _eventPartitionStatus[message.EventPartition];
                if (statusCheck == StatefulSubscriberEventStatus.Connecting || statusCheck == StatefulSubscriberEventStatus.Synchronizing)
                    DeferMessage(message);
            }
            _logger.WriteDebug("Receiving Item on {0} while status is {1}: id {2}", message.EventPartition, statusCheck, message.Tag);
            // Connected and Disconnecting deliver at once. Any other state, such as Waiting or
            // Disconnected, throws InvalidStatusException to the caller.
            switch (statusCheck) {
                case StatefulSubscriberEventStatus.Connecting:
                case StatefulSubscriberEventStatus.Synchronizing:
                    break;
                case StatefulSubscriberEventStatus.Connected:
                case StatefulSubscriberEventStatus.Disconnecting:
                    OnMessage(sender, message);
                    break;
                default:
                    throw new InvalidStatusException(statusCheck.ToString(), "Handle Message");
                    
            }
        }
        
        protected virtual void OnConnected(object sender, PartitionedEventArgs e) {
            EventForwarder.Fire(Connected, sender, e);
        }

        protected virtual void OnUnsubscribed(object sender, PartitionedEventArgs<Exception> e) {
            EventForwarder.Fire(Disconnected, sender, e);
        }
        protected virtual void OnSynchronizationEnd(object sender, PartitionedEventArgs<T> e) {
            EventForwarder.Fire(SynchronizationEnd, sender, e);
        }
        protected virtual void OnSynchronizationFailed(object sender, PartitionedEventArgs<Exception> e) {
            EventForwarder.Fire(SynchronizationFailed, sender, e);
        }
        /// <summary>
        /// Hands listeners a non-generic copy of the cancel arguments, moves the public Status to
        /// Synchronizing when they do not cancel, and copies their Cancel decision back to the
        /// caller.
        /// </summary>
        protected virtual void OnSynchronizationStart(object sender, CancelPartitionedEventArgs<TCheckpoint> e) {
            var ev = new CancelPartitionedEventArgs(e.EventPartition, e.InvolvedPartitions, e.Tag);
            EventForwarder.Fire(SynchronizationStart, sender, ev);
            if (!ev.Cancel) {
                lock (syncObj) {
                    Status.ChangeStatus(StatefulSubscriberEventStatus.Synchronizing, e.InvolvedPartitions, e.EventPartition);
                }
            }
            e.Cancel = ev.Cancel;
        }
        protected virtual void OnMessage(object sender, PartitionedEventArgs<T> message) {
            // A message tagged -10 is raised as Reset, with tag 0, in place of Message, so the
            // Statistics handler attached to Message does not count it.
            if (message.Tag == -10)
                EventForwarder.Fire(Reset, sender, new PartitionedEventArgs(message.EventPartition, message.InvolvedPartitions, 0L));
            else
                EventForwarder.Fire(Message, sender, message);
        }

        /// <summary>
        /// Drains the partition's queue from the front in arrival order, and drops each message
        /// whose ticks are not above the watermark. It is called with syncObj held, and the list
        /// lock covers each single removal.
        /// </summary>
        private void ConsumeAllDeferred(object sender, string partition) {

            _logger.WriteDebug("Consuming Deferred Messages on {0}: deferred are {1}", partition, _deferedQueue[partition].Count);
            while (_deferedQueue[partition].Count > 0) {
                PartitionedEventArgs<T> msg = null;
                lock (_deferedQueue[partition]) {
                    msg = _deferedQueue[partition][0];
                    _deferedQueue[partition].RemoveAt(0);
                }
                if (msg.Data.LastUpdated.Ticks > _lastSynchronized[partition])
                    OnMessage(sender, msg);
            }
            _logger.WriteDebug("Consumed Deferred Messages");
        }

        private void DeferMessage(PartitionedEventArgs<T> message) {
            _logger.WriteDebug("Deferring a Message on {0}: id {1}", message.EventPartition, message.Tag);
            lock (_deferedQueue[message.EventPartition]) {
                _deferedQueue[message.EventPartition].Add(message);
            }
        }

        /// <summary>
        /// Queries only when the query client is not Disconnected. The check and the query run
        /// under syncObj.
        /// </summary>
        internal void Synchronize(string partition, TCheckpoint checkpoint) {
            _logger.WriteDebug("Synchronizing partition {0}", partition);
            lock (syncObj) {
                if (_queryClient.Status.Current != QueryStatus.Disconnected)
                    _queryClient.Query(partition, checkpoint);
            }
        }

        /// <summary>
        /// The status dictionary is set before Create, because Create and the handlers it attaches
        /// rely on it.
        /// </summary>
        public StatefulSubscriber(string scope, string subject, string[] partitions, T prototype, string family, IDispatchingContext dispctx, ILocator locator) {
            _eventPartitionStatus = new Dictionary<string, StatefulSubscriberEventStatus>();
            Create(scope, subject, partitions, prototype, family, dispctx, locator);
        }

        private void Create(string scope, string subject, string[] partitions, T prototype, string family, IDispatchingContext dispctx, ILocator locator) {
            // Both inner connectables use the same arguments and differ only in interface, Publish
            // or Query. They must exist before Information is read below, since Information comes
            // from _subscriber.
            _subscriber = new InternalSubscriber<T>(scope, subject, partitions, prototype, ServiceInterface.Publish, family, dispctx, locator);
            _queryClient = new InternalQueryClient<TCheckpoint, T>(scope, subject, partitions, prototype, ServiceInterface.Query, family, dispctx, locator);

            _subscriber.Connected += HandleSubscribed;
            _subscriber.Disconnected += HandleUnsubscribed;
            _subscriber.Message += HandleMessage;

            _queryClient.Connected += HandleQueryConnected;
            _queryClient.Disconnected += HandleQueryDisconnected;
            _queryClient.End += HandleSynchronizationEnd;
            _queryClient.Item += HandleSynchronzationMessage;
            _queryClient.Start += HandleSynchronzationStart;
         
            Status = new Status<StatefulSubscriberEventStatus>();
            Status.ChangeStatus(StatefulSubscriberEventStatus.Disconnected, Information.Partitions, null);
            Statistics = new SubscriberStatistics();
            // Statistics sees Message events, which include snapshot items and replayed deferred
            // messages but not Reset, and it sees changes of the public Status.
            Message += Statistics.HandleMessage<T>;
            Status.Changed += Statistics.HandleStatusChanged;

            _logger = Logger.Get(string.Format("StatefulSubscriber [{0}@{1}]", scope, subject), this);
        }
        
        /// <summary>
        /// Sends one query per checkpoint entry, keyed by partition. Unlike the internal overload,
        /// it checks no status and takes no lock.
        /// </summary>
        public void Synchronize(Checkpoints<TCheckpoint> checkpoints) {
            foreach (var kvp in checkpoints)
                _queryClient.Query(kvp.Key, kvp.Value);
        }

        /// <summary>
        /// Clears all per-partition state and sets Waiting before connecting. The non-short-circuit
        /// &amp;= still connects the query client when the subscriber's Connect returns false, and
        /// the result is true only if both succeed.
        /// </summary>
        public bool Connect() {
            lock (syncObj) {
                _eventPartitionStatus.Clear();
                _deferedQueue.Clear();
                _lastSynchronized.Clear();
                Status.ChangeStatus(StatefulSubscriberEventStatus.Waiting, Information.Partitions, null);
            }
            var result = _subscriber.Connect();
            result &= _queryClient.Connect();
            return result;
        }

        /// <summary>
        /// Both sides are disconnected before the overall status becomes Disconnected. Their
        /// reports still pass through the two-step handlers.
        /// </summary>
        public void Disconnect() {
            _subscriber.Disconnect();
            _queryClient.Disconnect();
            lock (syncObj) {
                Status.ChangeStatus(StatefulSubscriberEventStatus.Disconnected, Information.Partitions, null);
            }
        }

        /// <summary>
        /// Unlike Connect(), it keeps the existing per-partition state and sets no Waiting status.
        /// </summary>
        public bool Connect(string partition) {
            bool result = _subscriber.Connect(partition);
            result &= _queryClient.Connect(partition);
            return result;
        }

        /// <summary>
        /// Disposes both inner connectables and clears their fields, after which Threading,
        /// Information and Control return null. The finalizer path does nothing.
        /// </summary>
        public virtual void Dispose(bool disposing) {
            if (disposing) {
                if (_subscriber != null) _subscriber.Dispose();
                _subscriber = null;
                if (_queryClient != null) _queryClient.Dispose();
                _queryClient = null;
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~StatefulSubscriber() {
            Dispose(false);
        }
    }
}
