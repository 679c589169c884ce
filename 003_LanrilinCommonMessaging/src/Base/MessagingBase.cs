/*
 * Shared plumbing for publishers and consumers. RabbitMQ connections are cached in a static
 * dictionary keyed by host, user name, app key and instance tag, so instances with equal settings
 * reuse one connection. Each instance keeps its own map of the channels it opens on that
 * connection. Every new channel redeclares the exchange from the settings, and consumer channels
 * also declare and bind the queue. Dispose closes only this instance's channels and leaves the
 * shared connections open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using Lanrilin.Common.Logging;
using Lanrilin.Common.Utilities.Configurations;
using RabbitMQ.Client;

namespace Lanrilin.Common.Messaging.Base
{
    public abstract class MessagingBase : IDisposable
    {
        private readonly Dictionary<string, IModel> _channels;
        /// <summary>
        /// Static, so it is shared by every instance and subclass in the process.
        /// </summary>
        private static Dictionary<string, IConnection> _connections;
        protected RabbitMQSettings MQSettings { get; }

        private readonly object lockObject = "";

        /// <summary>
        /// Created lazily on first access; it is only touched inside GetConnection's lock.
        /// </summary>
        private static Dictionary<string, IConnection> Connections
        {
            get { return _connections ?? (_connections = new Dictionary<string, IConnection>()); }
        }

        /// <summary>
        /// With an auto-delete queue the configured name gets "_" plus the current UTC tick count,
        /// so "orders" becomes "orders_" followed by the ticks; otherwise the name is returned
        /// unchanged.
        /// </summary>
        public string ResolveQueueName()
        {
            var result = MQSettings.QueueName;
            if (MQSettings.IsQueueAutoDelete)
                result = result + "_" + DateTime.UtcNow.Ticks;
            return result;
        }

        /// <summary>
        /// Joins the keys with dots and turns each null or empty key into the "*" wildcard, e.g.
        /// ("order", "", "eu") gives "order.*.eu".
        /// </summary>
        protected static string ResolveRoutingKey(params string[] keys)
        {
            var value = from i in keys
                select string.IsNullOrEmpty(i) ? "*" : i;
            return string.Join(".", value);
        }

        /// <summary>
        /// Joins the keys with commas, e.g. ("a.b", "c") gives "a.b,c"; ConsumerBase passes this
        /// single string to the service.
        /// </summary>
        protected static string ResolveRoutingKeywithDelimiter(params string[] routingKeys)
        {
            return string.Join(",", routingKeys);
        }

        /// <summary>
        /// DeliveryMode is set to 2 for every message; isPersistent only selects the text of the
        /// PersistencyStatus header.
        /// </summary>
        public static IBasicProperties GetProperty(IModel channel, bool isPersistent = true)
        {
            var basicProperties = channel.CreateBasicProperties();
            basicProperties.DeliveryMode = 2;
            basicProperties.Headers = new Dictionary<string, object>
            {
                {
                    "PersistencyStatus",
                    isPersistent ? "Persistent" : "NonPersistent"
                }
            };
            return basicProperties;
        }

        protected MessagingBase(RabbitMQSettings rabbitMqSettings)
        {
            MQSettings = rabbitMqSettings;
            _channels = new Dictionary<string, IModel>();
        }

        protected virtual LanrilinMQService CreateService(IModel channel)
        {
            // The service is tied to the given channel and tagged with the app key and the host
            // URI from the settings.
            return new LanrilinMQService(channel, MQSettings.AppKey, new Uri(MQSettings.Host));
        }

        /// <summary>
        /// Looks up or creates the shared connection under the lock, so two instances with the same
        /// key don't both open one. The key is a plain concatenation of host, user name, app key
        /// and instance tag. Automatic recovery lets the client reopen the connection and its
        /// channels after a network failure, waiting networkTimeoutSec between attempts. That
        /// interval comes from whichever caller created the connection first.
        /// </summary>
        private IConnection GetConnection(int networkTimeoutSec)
        {
            var key = MQSettings.Host + MQSettings.UserName + MQSettings.AppKey + MQSettings.ConnectionInstanceTag;
            IConnection connection = null;
            lock (lockObject)
            {
                if (!Connections.TryGetValue(key, out connection))
                {
                    var connectionFactory = new ConnectionFactory
                    {
                        Uri = new Uri(MQSettings.Host),
                        UserName = MQSettings.UserName,
                        Password = MQSettings.Password,
                        AutomaticRecoveryEnabled = true,
                        NetworkRecoveryInterval = TimeSpan.FromSeconds(networkTimeoutSec)
                    };
                    // With SSL, the server certificate is checked against the host name taken from
                    // the Host URI, and AcceptablePolicyErrors.None rejects any certificate policy
                    // error.
                    if (MQSettings.IsSslEnabled)
                        connectionFactory.Ssl = new SslOption
                        {
                            Enabled = true,
                            ServerName = new Uri(MQSettings.Host).Host,
                            AcceptablePolicyErrors = SslPolicyErrors.None
                        };
                    // The connection name is machine name, app key and instance tag joined by
                    // underscores.
                    var connectionName = Environment.MachineName + "_" + MQSettings.AppKey + "_" +
                               MQSettings.ConnectionInstanceTag;
                    Log.Information("Connection created: " + connectionName);
                    connection = connectionFactory.CreateConnection(connectionName);
                    Connections.Add(key, connection);
                }
            }

            return connection;
        }

        private IModel CreateChannel(int networkTimeoutSec, string type)
        {
            // The channel key ends with the number of channels already held, so each channel on one
            // instance gets its own key.
            var channelKey = MQSettings.AppKey + "_" + MQSettings.Environment + "_" + MQSettings.ConnectionInstanceTag + "_" +
                       type + "_" + _channels.Count;
            // Each call opens a fresh channel. Redeclaring an existing exchange succeeds only if
            // its type, durability and auto-delete flags match; otherwise the broker closes the
            // channel with an error.
            var model = GetConnection(networkTimeoutSec).CreateModel();
            model.ExchangeDeclare(MQSettings.ExchangeName, MQSettings.ExchangeType, MQSettings.IsExchangeDurable,
                MQSettings.IsExchangeAutoDelete, null);
            Log.Information("Channel opened: " + channelKey);
            // The key ends in the current channel count, which keeps Add from throwing on a
            // duplicate key within one instance.
            _channels.Add(channelKey, model);
            return model;
        }

        protected virtual IModel CreatePublishChannel(int networkTimeoutSec)
        {
            return CreateChannel(networkTimeoutSec, "publisher");
        }

        /// <summary>
        /// Queue flags come from the settings. Each routing key gets its own binding to the
        /// exchange, so an empty key list leaves the queue unbound.
        /// </summary>
        protected virtual IModel CreateConsumeChannel(int networkTimeoutSec, string queueName,
            params string[] routingKeys)
        {
            var channel = CreateChannel(networkTimeoutSec, "consumer");
            channel.QueueDeclare(queueName, MQSettings.IsQueueDurable, MQSettings.IsQueueExclusive,
                MQSettings.IsQueueAutoDelete, null);
            routingKeys.ToList().ForEach(i => channel.QueueBind(queueName, MQSettings.ExchangeName, i, null));
            return channel;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Keys are collected during the loop and removed afterwards, because removing from a
        /// Dictionary while enumerating it throws. Channels that are already closed are only
        /// dropped from the map.
        /// </summary>
        protected virtual void Dispose(bool isDispose)
        {
            if (!isDispose) return;
            var keys = new List<string>();
            foreach (var item in _channels)
            {
                keys.Add(item.Key);
                if (item.Value.IsClosed) continue;
                item.Value.Close();
                Log.Information("Channel closed: " + item.Key);
            }

            foreach (var key in keys) _channels.Remove(key);

            GC.SuppressFinalize(this);
        }
    }
}
