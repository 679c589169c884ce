/*
 * Publishes messages to the exchange through the base connection's single channel, after Start has
 * opened it and declared the exchange. Each PublishMessage call returns at once and publishes on a
 * thread-pool task. A lock serializes access to the shared channel, and any exception goes to
 * CallbackException rather than the caller. The tasks are scheduled independently, so separate
 * calls are not guaranteed to reach the broker in call order.
 */
using RabbitMQ.Client;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Lanrilin.Magma.Common.RabbitMQ
{
    public class AMPQProducer : AMPQExchangeConnection
    {
        public bool Started
        {
            get;
            protected set;
        } = false;

        private readonly object publishLock = new object();



        public void Start()
        {
            Create();
            Started = true;
        }

        /// <summary>
        /// The default "#" is sent as a literal routing key. Wildcards only have meaning in binding
        /// keys, so this reaches queues whose binding pattern matches the text "#", such as the
        /// consumer's default binding.
        /// </summary>
        public void PublishMessage(byte[] payload, string routingKey = "#")
        {
            Task.Run(() =>
            {
                try
                {
                    lock (publishLock)
                    {
                        // If Channel is null, because Start has not run or the object is disposed,
                        // the message is dropped without any notification.
                        Channel?.BasicPublish(
                            exchange: ExchangeName,
                            routingKey: routingKey,
                            basicProperties: null,
                            body: payload
                            );
                    }
                }
                catch (Exception ex)
                {
                    CallbackException?.Invoke(ex);
                }
            });
        }

        public void PublishMessage(string message, Encoding decoder, string routingKey = "#")
        {
            Task.Run(() =>
            {
                try
                {
                    // Encoding happens inside the task, so a null encoding or message fails there
                    // and is reported through CallbackException.
                    byte[] payload = decoder.GetBytes(message);

                    lock (publishLock)
                    {
                        Channel?.BasicPublish(
                            exchange: ExchangeName,
                            routingKey: routingKey,
                            basicProperties: null,
                            body: payload
                            );
                    }
                }
                catch( Exception ex)
                {
                    CallbackException?.Invoke(ex);
                }
            });
        }
    }
}
