/*
 * Consumes messages from the exchange that the base connection opens. Start calls Create to open
 * the connection, channel and exchange, then declares a server-named queue, binds it to the
 * exchange once per binding key, and subscribes an event-based consumer whose handler passes each
 * delivery's body and routing key to ReceivedCallback. Deliveries are acknowledged automatically,
 * so a message counts as handled once it is delivered. Disposal swaps in a no-op callback and
 * unhooks the handler before the base class closes the channel and connection.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using RabbitMQ;

namespace Lanrilin.Magma.Common.RabbitMQ
{
    public class AMPQConsumer : AMPQExchangeConnection, IDisposable
    {
        public bool Started 
        {
            get; 
            protected set;
        } = false;

        public string QueueName 
        {
            get;
            protected set;
        } = string.Empty;
        /// <summary>
        /// Read only during initialization, so the keys must be set before Start. Changing them
        /// afterwards does not rebind the queue. With the default topic exchange, "#" matches every
        /// routing key.
        /// </summary>
        public string[] BindingKeys 
        {
            get;
            set;
        } = new string[] { "#" };

        /// <summary>
        /// The default is a no-op, so a delivery never meets a null delegate unless the caller
        /// assigns null. The handler reads this property on each delivery, so a replacement takes
        /// effect without restarting.
        /// </summary>
        public Action<byte[], string> ReceivedCallback {
            get; 
            set;
        } = delegate (byte[] payload, string routingKey) {
            // do nothing
        };

        private EventingBasicConsumer _consumer = null;
        /// <summary>
        /// Kept so that Dispose can unsubscribe the same delegate instance that was attached.
        /// </summary>
        private EventHandler<BasicDeliverEventArgs> _receivedCallback = null;


        public void Start()
        {
            Create();

            DoChannelAndQueueInitialization();
        }

        /// <summary>
        /// Requires Channel to exist, so Create must already have succeeded.
        /// </summary>
        protected void DoChannelAndQueueInitialization()
        {
            // The parameterless QueueDeclare asks the broker for a server-named, exclusive,
            // auto-delete queue. Each consumer therefore gets its own queue, which goes away with
            // the connection.
            QueueName = Channel.QueueDeclare().QueueName;

            // An empty BindingKeys array leaves the queue unbound, so nothing is delivered to it.
            foreach (string key in BindingKeys)
            {
                Channel.QueueBind(
                    queue: QueueName,
                    exchange: ExchangeName,
                    routingKey: key
                    );
            }

            // Defines the callback used to manage consumed messages
            _consumer = new EventingBasicConsumer(Channel);
            _receivedCallback = (model, ea) =>
            {
                byte[] body = ea.Body;
                string routingKey = ea.RoutingKey;

                //
                //  forward message to the conumer
                ReceivedCallback.Invoke(body, routingKey);
            };
            _consumer.Received += _receivedCallback;

            // This starts the message consuming
            Channel.BasicConsume(
                queue: QueueName,
                autoAck: true,
                consumer: _consumer
                );

            // Set only after BasicConsume returns; if any earlier step throws, Started stays
            // false.
            Started = true;
        }



        #region IDisposable Support
        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Started = false;

                // The callback is replaced before the handler is unhooked, so a delivery still in
                // flight reaches a no-op instead of the caller's code.
                ReceivedCallback = delegate (byte[] payload, string routingKey) {
                    // do nothing
                };
                if (_consumer != null && _receivedCallback != null)
                {
                    _consumer.Received -= _receivedCallback;
                }
                _receivedCallback = null;
                _consumer = null;

                // The base class keeps its own disposed flag and closes the channel and
                // connection.
                base.Dispose(disposing);

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public new void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion
    }
}
