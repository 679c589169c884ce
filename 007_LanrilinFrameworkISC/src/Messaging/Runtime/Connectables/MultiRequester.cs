/*
 * Sends requests over per-partition request/response clients and merges their replies into one
 * Response event that carries partition details. CreateClient builds each client and routes its
 * replies through HandleResponse and OnResponse under syncObjEvents, so replies from all channels
 * are handled one at a time. Request and Abort act either on one partition's channels or on every
 * channel, and they read the inherited channel table under syncObj. RequestSending is raised
 * before each send and can cancel that send and the rest of the call's sends. A failed send or
 * abort goes to OnError, and the loop continues.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Threading;
using Lanrilin.Framework.ISC.Messaging.Locator;

namespace Lanrilin.Framework.ISC.Messaging.Runtime.Connectables
{
    internal class MultiRequester<TRequest, TResponse> : MultiConnectable<TResponse>
        where TRequest : class, ISerializable
        where TResponse : class, ISerializable
    {
        public event EventHandler<PartitionedEventArgs<TResponse>> Response;
        public event EventHandler<CancelPartitionedEventArgs<TRequest>> RequestSending;

        internal MultiRequester(string scope, string subject, string[] partitions, TResponse prototype, ServiceInterface interfaces, string family, IDispatchingContext dispctx, ILocator locator)
            : base(scope, subject, partitions, prototype, interfaces, family, dispctx, locator)
        {
        }

        /// <summary>
        /// The sender is the client itself (see CreateClient), so GetKeyOf finds its channel.
        /// Replies on a channel whose key has no partition are neither logged nor forwarded.
        /// </summary>
        private void HandleResponse(object sender, MessagingEventArgs<PartitionedMessage<TResponse>> e)
        {
            ChannelKey channelKey = null;
            lock (syncObj)
            {
                channelKey = _channels.GetKeyOf((IClient)sender);
            }
            if (channelKey.Partition != null)
            {
                _logger.WriteDebug("Received Response Event on {0} endpoint {1}: request {2}", channelKey.Partition, String.Join("|",channelKey.Endpoints.Select(ep=>ep.ToString())), e.Data.Tag);
                
                OnResponse(sender, channelKey.Partition, e.Data, e.Length);
            }
        }

        /// <summary>
        /// Looks the key up again. eventPartition and the involved partitions describe the
        /// receiving channel, while the partition and tag inside the message pass through
        /// unchanged.
        /// </summary>
        internal void OnResponse(object sender, string eventPartition, PartitionedMessage<TResponse> e, int length)
        {
            ChannelKey channelKey = null;
            lock (syncObj)
            {
                channelKey = _channels.GetKeyOf((IClient)sender);
            }
            var partitions = Information.GetInvolvedPartitions(channelKey.Partition);
            EventForwarder.Fire(Response, sender, new PartitionedEventArgs<TResponse>(e.Content, eventPartition, partitions, e.Partition, e.Tag, length));
        }

        internal void OnRequestSending(object sender, string eventPartition, CancelPartitionedEventArgs<TRequest> e)
        {
            EventForwarder.Fire(RequestSending, sender, e);
        }

        /// <summary>
        /// Aborts only one partition's channels. The array is taken under syncObj, and the aborts
        /// run after the lock is released.
        /// </summary>
        internal void Abort(string partition)
        {
            IClient[] channels;
            lock (syncObj)
            {
                channels = _channels.GetChannelOf(partition);
            }
            foreach (IRequester<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>> channel in channels)
            {
                try
                {
                    var channelKey = _channels.GetKeyOf(channel);

                    channel.Abort();
                    
                    _logger.WriteDebug("Called Abort on {0} endpoint {1}", partition, channelKey.Endpoints[0]);
                }
                catch (Exception e)
                {
                    // A failed abort is reported through OnError, and the loop moves on to the
                    // next channel.
                    OnError(this, partition, new ISCException("One abort on subject {0}.{1} failed", e, Information.Subject, partition));
                }
            }
        }
        /// <summary>
        /// Aborts every channel. Unlike the partitioned overload, syncObj stays held across all
        /// Abort calls and any OnError reports.
        /// </summary>
        internal void Abort()
        {
            lock (syncObj)
            {
                foreach (var item in _channels)
                {
                    try
                    {
                        ((IRequester<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>)item.Value).Abort();
                        
                        _logger.WriteDebug("Called Abort on {0} endpoint {1}", item.Key.Partition, item.Key.Endpoints[0]);
                    }
                    catch (Exception e)
                    {
                        OnError(this, item.Key.Partition, new ISCException("One abort on subject {0}.{1} failed for endpoint {2}", e, Information.Subject, item.Key.Partition, item.Key.Endpoints[0]));
                    }
                }
            }
        }

        internal void Request(string partition, TRequest message, long tag)
        {
            IClient[] channels;
            lock (syncObj)
            {
                channels = _channels.GetChannelOf(partition);
            }

            foreach (IRequester<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>> channel in channels)
            {
                try
                {
                    var channelKey = _channels.GetKeyOf(channel);
                    // The args pass the channel's own partition first and the requested partition
                    // as the target, with zeros in the last two positions.
                    var e = new CancelPartitionedEventArgs<TRequest>(message, channelKey.Partition, Information.GetInvolvedPartitions(channelKey.Partition), partition, 0, 0);
                    OnRequestSending(channel, partition, e);
                    // Cancelling skips this channel and all later ones, but earlier channels were
                    // already sent to. An exception from a handler is caught below and reported
                    // like a failed request.
                    if (e.Cancel)
                    {
                        break;
                    }

                    channel.Request(new PartitionedMessage<TRequest>(partition, message, tag));

                    _logger.WriteDebug("Called Request on {0} endpoint {1}: id {2}", channelKey.Partition, channelKey.Endpoints[0], tag);
                }
                catch (Exception e)
                {
                    OnError(this, partition, new ISCException("One request on subject {0}.{1} failed", e, Information.Subject, partition));
                }
            }
        }
        /// <summary>
        /// Broadcasts to every channel and wraps the message with each channel's own partition. The
        /// table is copied with ToArray under syncObj, so sending runs without the lock.
        /// </summary>
        internal void Request(TRequest message, long tag)
        {
            KeyValuePair<ChannelKey, IClient>[] channels;
            lock (syncObj)
            {
                channels = _channels.ToArray();
            }
            foreach (var item in channels)
            {
                var e = new CancelPartitionedEventArgs<TRequest>(message, item.Key.Partition, Information.GetInvolvedPartitions(item.Key.Partition), null, 0, 0);
                OnRequestSending(item.Value, "*", e);
                // Here the event is raised outside the try, so an exception from a handler leaves
                // this method instead of going to OnError. A cancel returns and skips the
                // remaining channels.
                if (e.Cancel)
                {
                    return;
                }
                
                try
                {
                    ((IRequester<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>)item.Value).Request(new PartitionedMessage<TRequest>(item.Key.Partition, message, tag));
                    
                    _logger.WriteDebug("Called Request on {0} endpoint {1}: id {2}", item.Key.Partition, item.Key.Endpoints[0], tag);
                }
                catch (Exception ex)
                {
                    OnError(this, item.Key.Partition, new ISCException("One request on subject {0}.{1} failed for endpoint {2}", ex, Information.Subject, item.Key.Partition, item.Key.Endpoints[0]));
                }
            }
        }

        /// <summary>
        /// The created client, not the event's sender, is handed to HandleResponse, so its key
        /// lookup uses the object this method returns. syncObjEvents serialises replies across all
        /// channels of this instance.
        /// </summary>
        protected override IClient CreateClient(PartitionedMessage<TResponse> prototype, EndpointAddress endpoint, IDispatchingContext dispctx)
        {
            var ret = MessagingFactory.CreateRequester<PartitionedMessage<TRequest>, PartitionedMessage<TResponse>>(prototype, endpoint, dispctx);
            ret.Response += (sender, args) =>
            {
                lock (syncObjEvents)
                {
                    HandleResponse(ret, args);
                }
            };
            return ret;

        }
    }
}
