/*
 * Joins one subscriber client per channel into a single Message event that carries partition
 * details. CreateClient hooks each new client's Message under syncObjEvents, so deliveries are
 * handled one at a time. HandleMessage maps the client back to its channel key before OnMessage
 * raises the event.
 */
using System;
using System.Linq;

using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    internal class MultiSubscriber<T> : MultiConnectable<T>
        where T : class, ISerializable
    {
        public event EventHandler<PartitionedEventArgs<T>> Message;

        public MultiSubscriber(string scope, string subject, string[] partitions, T prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator)
            : base(scope, subject, partitions, prototype, interfaces, family, dispctx, locator)
        {
        }

        internal void HandleMessage(object sender, MessagingEventArgs<PartitionedMessage<T>> e)
        {
            ChannelKey channelKey = null;
            lock (syncObj)
            {
                channelKey = _channels.GetKeyOf((IClient)sender);
            }
            if (channelKey.Partition != null)
            {
                // Messages on a partition that Information.IsHandled rejects are dropped before
                // any logging.
                if (!Information.IsHandled(channelKey.Partition)) return;

                _logger.WriteDebug("Received Message Event on {0} endpoint {1}: id {2}", channelKey.Partition, String.Join("|", channelKey.Endpoints.Select(ep => ep.ToString())), e.Data.Tag);

                OnMessage(sender, channelKey.Partition, e.Data, e.Length);
            }
        }

        /// <summary>
        /// The involved partitions are derived from the receiving channel's partition, while
        /// e.Partition and e.Tag come from the message itself.
        /// </summary>
        protected virtual void OnMessage(object sender, string eventPartition, PartitionedMessage<T> e, int length)
        {
            EventForwarder.Fire(Message, sender,
                new PartitionedEventArgs<T>(e.Content, eventPartition, Information.GetInvolvedPartitions(eventPartition), e.Partition, e.Tag, length));
        }

        protected override IClient CreateClient(PartitionedMessage<T> prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            var ret = MessagingFactory.CreateSubscriber<PartitionedMessage<T>>(prototype, endpoint, dispctx);
            // The created client, not the event's sender, is passed on, so the channel-key lookup
            // uses the object CreateClient returned.
            ret.Message += (sender, args) =>
            {
                lock (syncObjEvents)
                {
                    HandleMessage(ret, args);
                }
            };
            return ret;
        }
    }
}
