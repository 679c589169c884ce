/*
 * Publishes serialized messages and runs consumers on a single RabbitMQ channel. Registration
 * wraps the handler (a consumer instance or a factory) in a resolver delegate, sets the prefetch
 * to one message and starts consuming with manual acknowledgement. The app key is used as the
 * consumer tag. Each delivery is deserialized and its headers decoded, then the resolver picks a
 * consumer by content tag and contract version. The message is acked on success or nacked with
 * requeue when the consumer throws. Publishing, acking and registration each retry once if the
 * channel was closed and reopens within about three seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Lanrilin.Common.Data;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Messaging.Exceptions;
using Lanrilin.Common.Utilities.Serializer;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Lanrilin.Common.Messaging.Channel
{
    internal class ChannelManager : AbstractChannelManager
    {
        /// <summary>
        /// Maps a message's content tag and contract version to the consumer that handles it;
        /// resolvers built around a fixed consumer ignore both arguments.
        /// </summary>
        private delegate IMQConsumer ConsumerResolver(string contentTag, string messagingContractVersion);

        private delegate IMQConsumer<T> ConsumerResolver<T>(string contentTag, string messagingContractVersion);

        public string _appKey;

        public IModel _channel;

        /// <summary>
        /// Keeps BasicPublish calls on this channel one at a time, since a client channel must not
        /// be used for concurrent publishes.
        /// </summary>
        private readonly object _publishLock = new object();

        internal ChannelManager(IModel channel, string appKey)
        {
            _channel = channel;
            _appKey = appKey;
        }

        internal override void PublishRaw(IBasicProperties basicProperties, string exchange, string routingKey,
            object message)
        {
            PublishMessage(basicProperties, exchange, routingKey, message);
            Log.Verbose("Raw message has been published with routing key: {@RoutingKey}", routingKey);
        }

        internal override void Publish<T>(IBasicProperties basicProperties, string exchange, string routingKey,
            MQMessage<T> message)
        {
            PublishMessage(basicProperties, exchange, routingKey, message);
            Log.Verbose("Message UUID: {@UUID} has been published with routing key: {@RoutingKey}", message.UUID,
                message.RoutingKey);
        }

        internal override void RegisterChannel<T>(IBasicProperties basicProperties, IMQConsumer<T> consumer,
            string queue, string exchange, string routingKey)
        {
            Log.Information(
                "Consumer has been registered for Exchange : {@Exchange} with Queue: {@Queue} and RoutingKey: {@RoutingKey} ",
                exchange, queue, routingKey);
            // The resolver ignores tag and version, so every delivery on this queue goes to the
            // same consumer instance; exchange and routing key are only logged here because
            // bindings are made when the channel is created.
            ChannelRegistration(queue, (ConsumerResolver<T>) ((string contentTag, string messagingContractVersion) => consumer));
        }

        internal override void RegisterChannel(IBasicProperties basicProperties, IMQConsumer consumer, string queue,
            string exchange, string routingKey)
        {
            Log.Information(
                "Consumer has been registered for Exchange : {@Exchange} with Queue: {@Queue} and RoutingKey: {@RoutingKey} ",
                exchange, queue, routingKey);
            ChannelRegistration(queue, (ConsumerResolver)((string contentTag, string messagingContractVersion) => consumer));
        }

        internal override void RegisterChannel<T>(IBasicProperties basicProperties, IMQConsumerFactory<T> factory,
            string queue, string exchange, string routingKey)
        {
            Log.Information(
                "Consumer factory has been registered for Exchange : {@Exchange} with Queue: {@Queue} and RoutingKey: {@RoutingKey} ",
                exchange, queue, routingKey);
            // The factory's ResolveEvent becomes the resolver, so a consumer is chosen per message
            // from its ContentTag and MessagingContractVersion.
            var resolver = new ConsumerResolver<T>(factory.ResolveEvent);
            ChannelRegistration(queue, resolver);
        }

        /// <summary>
        /// Each header value is cast to byte[] and decoded as UTF-8, which is how AMQP string
        /// headers arrive. A header of any other type, such as an integer, throws
        /// InvalidCastException. Keys are Unicode-normalized first.
        /// </summary>
        private static Dictionary<string, object> GetHeaders(BasicDeliverEventArgs ea)
        {
            var result = new Dictionary<string, object>();
            if (ea.BasicProperties.Headers != null)
                foreach (var header in ea.BasicProperties.Headers)
                {
                    var key = header.Key.Normalize();
                    var value = Encoding.UTF8.GetString((byte[]) header.Value);
                    result.Add(key, value);
                }

            return result;
        }

        /// <summary>
        /// Acks one delivery (multiple is false). If the ack fails and the channel is closed, it
        /// waits for recovery and acks once more. A failure on an open channel, or no recovery in
        /// time, is rethrown.
        /// </summary>
        private void BasicAck(BasicDeliverEventArgs ea)
        {
            try
            {
                _channel.BasicAck(ea.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                if (!_channel.IsOpen)
                {
                    Log.Error("Connection lost", ex);
                    if (ConnectOrTimeout())
                        _channel.BasicAck(ea.DeliveryTag, false);
                    else
                        throw ex;
                }
                else
                {
                    throw ex;
                }
            }
        }

        private void ChannelRegistration(string queue, ConsumerResolver resolver)
        {
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += delegate(object model, BasicDeliverEventArgs ea)
            {
                ProcessIncomingMessage(resolver, ea);
            };
            try
            {
                // A prefetch count of 1 means the broker sends the next message only after the
                // current one is acked or nacked, so this consumer handles one message at a time.
                _channel.BasicQos(0u, 1, false);
                // autoAck is false, so nothing is removed from the queue until
                // ProcessIncomingMessage acks it. The consumer tag is always the app key, so a
                // second registration on this same channel reuses the tag and the broker rejects
                // it.
                _channel.BasicConsume(queue, false, _appKey, consumer);
            }
            catch (IOException ex)
            {
                if (!_channel.IsOpen)
                {
                    if (ConnectOrTimeout())
                    {
                        _channel.BasicQos(0u, 1, false);
                        _channel.BasicConsume(queue, false, _appKey, consumer);
                    }
                    else
                    {
                        var exception = new ConnectionClosedException(ex);
                        Log.Information(
                            "Couldn't connect to RabbitMQ! Consumer: {@Consumer}, Queue: {@Queue}, Connection Exception : {@Exception}",
                            consumer.ConsumerTag, queue, exception);
                        throw exception;
                    }
                }
                else
                {
                    var accessDenied = new AccessDeniedException(ex);
                    Log.Fatal("Access denied for the Queue: {@Queue} with Error: {@Exception} ", queue, accessDenied);
                    throw accessDenied;
                }
            }
        }

        private void ChannelRegistration<T>(string queue, ConsumerResolver<T> resolver)
        {
            var consumer = new EventingBasicConsumer(_channel);
            // Failures are logged and rethrown. Consumer errors are already nacked inside
            // ProcessIncomingMessage, so what reaches here comes from deserializing the body,
            // reading headers or acking.
            consumer.Received += delegate(object model, BasicDeliverEventArgs ea)
            {
                try
                {
                    ProcessIncomingMessage(resolver, ea);
                }
                catch (JsonException ex)
                {
                    Log.Error("Could not deserialize the object: " + ea.Body, ex);
                    throw;
                }
                catch (Exception custom)
                {
                    Log.Fatal("Unexpected error occured while consumer received a message: {@Custom} ", custom);
                    throw;
                }
            };
            try
            {
                _channel.BasicQos(0u, 1, false);
                _channel.BasicConsume(queue, false, _appKey, consumer);
            }
            catch (IOException ex)
            {
                if (!_channel.IsOpen)
                {
                    if (ConnectOrTimeout())
                    {
                        _channel.BasicQos(0u, 1, false);
                        _channel.BasicConsume(queue, false, _appKey, consumer);
                    }
                    else
                    {
                        var exception = new ConnectionClosedException(ex);
                        Log.Information(
                            "Couldn't connect to RabbitMQ! Consumer: {@Consumer}, Queue: {@Queue}, Connection Exception : {@Exception}",
                            consumer.ConsumerTag, queue, exception);
                        throw exception;
                    }
                }
                else
                {
                    var accessDenied = new AccessDeniedException(ex);
                    Log.Fatal("Access denied. Queue: " + queue, accessDenied);
                    throw accessDenied;
                }
            }
        }

        /// <summary>
        /// Polls IsOpen every 100 ms, up to 30 times (about three seconds), and relies on the
        /// connection's automatic recovery to reopen the channel. If the channel is already open it
        /// returns true at once.
        /// </summary>
        private bool ConnectOrTimeout()
        {
            Log.Information("Trying to reconnect to RabbitMQ..");
            var attempts = 0;
            while (attempts < 30 && !_channel.IsOpen)
            {
                Thread.Sleep(100);
                attempts++;
            }

            return _channel.IsOpen;
        }

        /// <summary>
        /// In the untyped path the body is read as MQMessage&lt;dynamic&gt;, and its Content is
        /// serialized back to a string so IMQConsumer receives text instead of an object. A null
        /// message or empty content is acked and dropped, so it never returns to the queue.
        /// </summary>
        private void ProcessIncomingMessage(ConsumerResolver resolver, BasicDeliverEventArgs ea)
        {
            var adapter = LanrilinMQService.DefaultAdapter;
            IMQConsumer mqConsumer = null;
            var mqMessage = adapter.DeserializeBytes<MQMessage<dynamic>>(ea.Body);
            if (mqMessage == null)
            {
                BasicAck(ea);
                return;
            }

            var content = adapter.Serialize(mqMessage.Content);
            if (string.IsNullOrEmpty(content))
            {
                BasicAck(ea);
                return;
            }

            var messageHeader = GetHeaders(ea);
            var messageArgs = new MQMessage
            {
                TimeStamp = mqMessage.TimeStamp,
                Content = content,
                SourceAppKey = mqMessage.SourceAppKey,
                ContentType = mqMessage.ContentType,
                MessagingContractVersion = mqMessage.MessagingContractVersion,
                ContentTag = mqMessage.ContentTag,
                RoutingKey = mqMessage.RoutingKey,
                UUID = mqMessage.UUID,
                RabbitMQHostUri = mqMessage.RabbitMQHostUri,
                MessageHeader = messageHeader,
                SourcePackageVersions = mqMessage.SourcePackageVersions,
                SourceHostInformations = mqMessage.SourceHostInformations,
                IsSimulationMessage = mqMessage.IsSimulationMessage
            };
            try
            {
                // Any resolver or consumer failure leads to a nack with requeue set to true, which
                // puts the same message back on the queue for another delivery.
                mqConsumer = resolver(messageArgs.ContentTag, messageArgs.MessagingContractVersion);
                mqConsumer.Consume(messageArgs);
            }
            catch (Exception custom)
            {
                // If the resolver itself threw, mqConsumer is still null and the log line shows no
                // consumer.
                Log.Error("Consumer: " + mqConsumer + " has unexpected error", custom);
                _channel.BasicNack(ea.DeliveryTag, false, true);
                return;
            }

            BasicAck(ea);
        }

        /// <summary>
        /// In the typed path the body is deserialized directly into MQMessage&lt;T&gt;. Only
        /// MessageHeader is taken from the delivery, and it replaces any value the body carried. A
        /// null message is acked and dropped.
        /// </summary>
        private void ProcessIncomingMessage<T>(ConsumerResolver<T> resolver, BasicDeliverEventArgs ea)
        {
            var mqMessage = LanrilinMQService.DefaultAdapter.DeserializeBytes<MQMessage<T>>(ea.Body);
            if (mqMessage == null)
            {
                BasicAck(ea);
                return;
            }

            mqMessage.MessageHeader = GetHeaders(ea);
            IMQConsumer<T> mqConsumer = null;
            try
            {
                mqConsumer = resolver(mqMessage.ContentTag, mqMessage.MessagingContractVersion);
                mqConsumer.Consume(mqMessage);
            }
            catch (Exception custom)
            {
                Log.Error("Consumer: " + mqConsumer + " has unexpected error", custom);
                _channel.BasicNack(ea.DeliveryTag, false, true);
                return;
            }

            BasicAck(ea);
        }

        /// <summary>
        /// Serialization happens outside the lock, so only the network call is serialized. On
        /// failure with a closed channel it waits for recovery and republishes once. Otherwise the
        /// error is logged and rethrown, and an exception from the retry itself propagates without
        /// the log line.
        /// </summary>
        private void PublishMessage(IBasicProperties basicProperties, string exchange, string routingKey,
            object message)
        {
            var body = LanrilinMQService.DefaultAdapter.SerializeBytes(message);
            lock (_publishLock)
            {
                try
                {
                    _channel.BasicPublish(exchange, routingKey, basicProperties, body);
                }
                catch (Exception custom)
                {
                    if (!_channel.IsOpen && ConnectOrTimeout())
                        _channel.BasicPublish(exchange, routingKey, basicProperties, body);
                    else
                    {
                        Log.Fatal("Unexpected error occured while publishing the message {@Custom }", custom);
                        throw;
                    }
                }
            }
        }
    }
}
