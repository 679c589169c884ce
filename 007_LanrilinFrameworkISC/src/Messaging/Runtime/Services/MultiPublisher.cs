/*
 * Fans messages out to one publisher per channel of a MultiService. A message is serialized once
 * and the same bytes are wrapped in a PartitionedMessage for every target publisher. Sending can
 * target the channels of one partition or every channel, in which case each copy carries its
 * channel's own partition. A failure in one publisher is reported through OnError and the loop
 * moves on to the others. While paused, sends and disconnects return without doing anything;
 * otherwise the service must be Active or they throw.
 */
using System;
using System.Linq;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Services
{
    internal class MultiPublisher<T> : MultiService<T> where T : class, ISerializable
    {
        public event EventHandler<CancelPartitionedEventArgs<T>> Sending;

        /// <summary>
        /// The sender is the publisher captured in CreateService; the event partition comes from
        /// its channel key and the data partition from the message.
        /// </summary>
        internal void HandleSending(object sender, CancelMessagingEventArgs<PartitionedMessage<T>> e)
        {
            var key = _channels.GetKeyOf((IServer)sender);
            OnSending(sender, new CancelPartitionedEventArgs<T>(e.Data.Content, key.Partition, null, e.Data.Partition, e.Data.Tag, e.Length));
        }

        internal void OnSending(object sender, CancelPartitionedEventArgs<T> e)
        {
            EventForwarder.Fire(Sending, sender, e);
        }

        /// <summary>
        /// Returns what the publisher's Send returned, or 0 when it threw; the exception is wrapped
        /// in an ISCException and raised as an error event instead of propagating.
        /// </summary>
        private int Send(IPublisher<PartitionedMessage<T>> publisher, PartitionedMessage<T> message)
        {
            var ret = 0;
            try
            {
                ret = publisher.Send(message);
                _logger.WriteDebug("Called Sent on {0} endpoint {1}: id {2}", message.Partition, string.Join("|", _channels.GetKeyOf(publisher).Endpoints.Select(ep => ep.ToString())), message.Tag);
            }
            catch (Exception ex)
            {
                OnError(this, message.Partition, new ISCException("One publisher send on subject {0}.{1} failed", ex, Information.Subject, message.Partition));
            }
            return ret;
        }

        /// <summary>
        /// Same error handling as Send: a failing DisconnectAll is reported through OnError and is
        /// not rethrown.
        /// </summary>
        private void Disconnect(IPublisher<PartitionedMessage<T>> publisher, string partition)
        {
            try
            {
                publisher.DisconnectAll();
                _logger.WriteDebug("Called Unsubscribe on {0}", partition);
            }
            catch (Exception ex)
            {
                OnError(this, partition, new ISCException("One publisher unsubscribe on subject {0}.{1} failed", ex, Information.Subject, partition));
            }
        }

        internal MultiPublisher(Locator.IRegisterer registerer, string scope, string subject, string[] partitions, ServiceInterface interfaces, ServiceBehavior behavior, EndpointAddress[] endpoints, string family, IDispatchingContext dispctx)
            : base(registerer, scope, subject, partitions, default(T), interfaces, behavior, endpoints, family, dispctx)
        {
        }

        internal void Send(string partition, T message, long tag)
        {
            // The paused check comes first, so a paused service returns silently even when it is
            // not Active.
            if (_paused) return;

            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.Current.ToString(), "Send");

            // Unlike the broadcast overload, an unhandled partition throws here.
            if (!Information.IsHandled(partition))
                throw new UnhandledPartitionException(_logger, Information.Partitions, partition);

            // Serialize in advance for efficiency proposal in case
            // there are multiple receivers on other endpoints
            var data = ISCContext.Serializer.Serialize<T>(message);

            var channels = _channels.GetChannelOf(partition);

            foreach (IPublisher<PartitionedMessage<T>> publisher in channels)
                Send(publisher, new PartitionedMessage<T>(partition, message, data, tag));
        }

        /// <summary>
        /// Returns the sum of the per-publisher results, or 0 when paused; for example, two
        /// channels returning 3 and 0 give 3. _channels is enumerated under syncObj.
        /// </summary>
        internal int Send(T message, long tag)
        {
            if (_paused) return 0;

            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.Current.ToString(), "Send");

            var data = ISCContext.Serializer.Serialize<T>(message);
            var ret = 0;
            lock (syncObj)
            {
                foreach (var publisher in _channels)
                    ret += Send((IPublisher<PartitionedMessage<T>>)publisher.Value, new PartitionedMessage<T>(publisher.Key.Partition, message, data, tag));
            }
            return ret;
        }

        [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers")]
        internal void Disconnect(string partition)
        {
            if (_paused) return;

            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.ToString(), "Disconnect");

            // An unhandled partition raises a plain ISCException here rather than
            // UnhandledPartitionException.
            if (!Information.IsHandled(partition))
                throw new ISCException("Disconnect failed on subject {0}.{1} since such partition it's not handled", Information.Subject, partition);

            var channels = _channels.GetChannelOf(partition);

            foreach (IPublisher<PartitionedMessage<T>> publisher in channels)
                Disconnect(publisher, partition);
        }

        [Obsolete("This method will be removed in future versions. Use method Pause instead to disconnect all subscribers")]
        internal void DisconnectAll()
        {
            if (_paused) return;

            if (Status.Current != ServiceStatus.Active)
                throw new InvalidStatusException(Status.ToString(), "Unsubscribe");

            lock (syncObj)
            {
                // Every channel is disconnected under syncObj; failures are reported per publisher
                // and the loop continues.
                foreach (var publisher in _channels)
                    Disconnect((IPublisher<PartitionedMessage<T>>)publisher.Value, publisher.Key.Partition);
            }
        }

        protected override IServer CreateService(PartitionedMessage<T> prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            // The prototype parameter is not passed on; only the endpoint and dispatching context
            // are.
            var ret = MessagingFactory.CreatePublisher<PartitionedMessage<T>>(endpoint, dispctx);

            // Handlers receive the created publisher as sender and run under syncObjEvents,
            // matching the executor's event wiring.
            ret.Sending += (sender, args) => { lock (syncObjEvents) HandleSending(ret, args); };
            ret.Error += (sender, args) => { lock (syncObjEvents) HandleError(ret, args); };

            return ret;
        }
    }
}
