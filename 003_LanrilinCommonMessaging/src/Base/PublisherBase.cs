/*
 * Publishes messages through a single channel opened in the constructor and a LanrilinMQService
 * built over it. Each Publish and PublishRaw reuses that channel and sends to the exchange named
 * in the settings. Message properties come from GetProperty.
 */
using System;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Utilities.Configurations;
using Lanrilin.Common.Utilities.Serializer;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Framing;

namespace Lanrilin.Common.Messaging.Base
{
    public class PublisherBase : MessagingBase
    {
        private IModel Channel { get; }
        private LanrilinMQService MqService { get; }

        public PublisherBase(RabbitMQSettings rabbitMqSettings, int networkTimeoutSec = 5) : base(rabbitMqSettings)
        {
            Channel = CreatePublishChannel(networkTimeoutSec);
            MqService = new LanrilinMQService(Channel, MQSettings.AppKey, new Uri(MQSettings.Host));
        }

        public void Publish<T>(T payload, string contentType, bool isPersistent, string routingKey,
            string contentTag = "", string messagingContractVersion = "", bool isSimulationMessage = false)
        {
            // Properties are built fresh for each call, so isPersistent only affects this
            // message's PersistencyStatus header.
            MqService.Publish(GetProperty(Channel, isPersistent), MQSettings.ExchangeName, routingKey, contentTag,
                payload, contentType, messagingContractVersion, isSimulationMessage);
        }

        public void PublishRaw(object payload, bool isPersistent, string routingKey,
            string messagingContractVersion = "")
        {
            MqService.PublishRaw(GetProperty(Channel, isPersistent), MQSettings.ExchangeName, routingKey, payload,
                messagingContractVersion);
        }
    }
}
