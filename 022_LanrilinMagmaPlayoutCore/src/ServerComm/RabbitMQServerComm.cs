using System;
using System.Text;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Lanrilin.Magma.Playout.Core.GraphicServers;
using Lanrilin.Magma.Common.SocketLib;
using Lanrilin.Magma.Common.RabbitMQ;

namespace Lanrilin.Magma.Playout.Core.ServerComm
{
    /// <summary>
    /// Manage the comunication via RabbitMQ Messages queues system
    /// </summary>
    internal class RabbitMQServerComm : IServerComm
    {
        #region Constants

        // Characters custodian in graphic messages packets
        static readonly char[] s_startDelimiters    = new [] { '\x0002' };  // k_graphicChannelMessageStart
        static readonly char[] s_endDelimiters      = new [] { '\x0003' };  // k_graphicChannelMessageEnd

        // Separators of connection string sections
        private readonly static char[] s_separators = { ' ', ';' };

        #region Defaults values for AMPQ connection

        /// <summary>
        /// Keys beginning "c_" configure the consumer side, which receives from the engines; keys
        /// beginning "p_" configure the producer side, which publishes to them.
        /// </summary>
        private const string K_consumerHostKey = "c_host";
        private const string K_consumerExchangeKey = "c_exchange";
        private const string K_consumerExchangeTypeKey = "c_exchangeType";
        private const string K_consumerBindingsKey = "c_bindings";
        private const string K_consumerUsernameKey = "c_username";
        /// <summary>
        /// The delimiters are stripped from outgoing packets only; Send publishes the text between
        /// them.
        /// </summary>
        private const string K_consumerPasswordKey = "c_password";
        private const string K_consumerVirtualHostKey = "c_virtualhost";
        private const string K_consumerExchangeDurable = "c_exchangeDurable";
        private const string K_consumerExchangeAutoDelete = "c_exchangeAutoDelete";

        private const string K_producerHostKey = "p_host";
        private const string K_producerExchangeKey = "p_exchange";
        private const string K_producerExchangeTypeKey = "p_exchangeType";
        /// <summary>
        /// This value is passed as the routing key of every published message.
        /// </summary>
        private const string K_producerRoutingPrefixKey = "p_routingPrefix";
        private const string K_producerUsernameKey = "p_username";
        private const string K_producerPasswordKey = "p_password";
        private const string K_producerVirtualHostKey = "p_virtualhost";
        private const string K_producerExchangeDurable = "p_exchangeDurable";
        private const string K_producerExchangeAutoDelete = "p_exchangeAutoDelete";
        #endregion


        #endregion

        #region IServerComm Members

        #region Properties

        private ConnectionStatusType _connectionStatus;
        public ConnectionStatusType ConnectionStatus
        {
            get { return _connectionStatus; }
            // PropertyChanged is raised only on a real change, so repeated callbacks reporting the
            // same state stay silent.
            private set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    NotifyPropertyChanged("ConnectionStatus");
                }
            }
        }

        public string Connection { get; set; }

        #endregion

        #region Events

        public event NotifyAsyncExceptionEventHandler AsyncException;
        public event NotifyPacketEventHandler PacketReceived;
        public event NotifyPacketEventHandler PacketSent;

        #endregion
        
        #region Methods

        public void Connect()
        {
            ConnectionStatus = ConnectionStatusType.CONNECTING;
            if (_connectCancellation.IsCancellationRequested)
            {
                _connectCancellation = new CancellationTokenSource();
            }
            // This returns at once; the status moves on from CONNECTING only in the task's
            // continuations or in connection callbacks.
            _connectOperation = AsyncStart();
        }

        // Disconnect and free resources
        public void Disconnect()
        {
            // DISCONNECTING is set before the background teardown below, so it is visible while
            // the consumer and producer are disposed.
            ConnectionStatus = ConnectionStatusType.DISCONNECTING;
            Task pendingConnect = _connectOperation;
            if (_connectOperation != null && !_connectOperation.IsCompleted)
            {
                // Se si sta eseguendo una connessione (Task) va interrotta
                // Ne usciamo chiamando la Cancel che interromperá il task
                // lanciando successivamente una CancellationException
                _connectCancellation.Cancel();
                // The teardown below waits for the cancelled task before disposing.
                _connectOperation = null;
            }
            // Dispose di exchanges: operazione costosa -> lanciato task
            Task.Run(() =>
            {
                // This runs on a pool thread, so Disconnect returns before DISCONNECTED is set.
                try { pendingConnect?.Wait(); } catch (AggregateException) { }
                // A Connect made meanwhile owns the consumer and producer now.
                if (_connectOperation != null && _connectOperation != pendingConnect)
                    return;
                DestroyConsumer();
                DestroyProducer();
                ConnectionStatus = ConnectionStatusType.DISCONNECTED;
            });
        }
        public void Send(string sPacket)
        {
            // Packets are dropped silently unless the combined status is CONNECTED and the
            // producer has started. Nothing is queued.
            if (ConnectionStatus == ConnectionStatusType.CONNECTED)
            {
                if (_producer != null && _producer.Started)
                {
                    string realMessage = RemoveDelimiters(sPacket);
                    // Publish raw message
                    _producer.PublishMessage(realMessage, Encoding.Unicode, GetSettingValue(K_producerRoutingPrefixKey));
                    PacketSent?.Invoke(this, realMessage);
                }
            }
        }
        public void Receive(){ }    // Not used (Exchanges are not sync channels)

        #endregion

        #endregion

        #region CONSUMER functions

        /// <summary>
        /// Create and initialize the consumer (that creates the Exchange, the queue and bind to exchange)
        /// Private -> user must dispose all resources with Dispose otherwise memory leaks
        /// </summary>
        private void CreateConsumer()
        {
            InitConsumer();
            _consumer.Start();
        }
        /// <summary>
        /// Initialize AMPQConsumer ready for use
        /// Used to get litteral string of settings 
        /// </summary>
        private void InitConsumer()
        {
            // Dispose previous AMPQExchanges
            if (_consumer != null)
            {
                // Disposing first keeps a reconnect from leaving an earlier consumer alive.
                DestroyConsumer();
            }

            _consumer = new AMPQConsumer();
            _consumer.HostName = GetSettingValue(K_consumerHostKey);
            _consumer.VirtualHostName = GetSettingValue(K_consumerVirtualHostKey);
            _consumer.UserName = GetSettingValue(K_consumerUsernameKey);
            _consumer.Password = GetSettingValue(K_consumerPasswordKey);
            _consumer.ExchangeName = GetSettingValue(K_consumerExchangeKey);
            _consumer.ExchangType = GetSettingValue(K_consumerExchangeTypeKey);
            _consumer.BindingKeys = GetBindingsKeys();
            // The current property value is the fallback when the setting is missing or does not
            // parse as a boolean.
            _consumer.ExchangeDurable = GetSettingValue(K_consumerExchangeDurable, _consumer.ExchangeDurable);
            _consumer.ExchangeAutoDelete = GetSettingValue(K_consumerExchangeAutoDelete, _consumer.ExchangeAutoDelete);

            // Set callback on exception from consumer
            _consumer.CallbackException = (Exception exception) =>
            {
                // Handlers are raised on a pool thread, never on the broker client's callback
                // thread.
                Task.Run(() => AsyncException?.Invoke(this, exception));
            };
            // Set callback when data has arrived
            _consumer.ReceivedCallback = (byte[] payload, string bindingKey) =>
            {
                // Each payload is handled in its own task, so PacketReceived handlers can run
                // concurrently and out of arrival order.
                Task.Run(() =>
                {
                    try
                    {
                        // Received data
                        string message = Encoding.Unicode.GetString(payload);
                        PacketReceived?.Invoke(this, message);
                    }
                    catch (Exception ex)
                    {
                        AsyncException.Invoke(this, ex);
                    }
                });
            };
            // Set connection changed callback
            _consumer.ConnectionStatusChangedCallback = HandleConnectionChanged;
        }

        /// <summary>
        /// Destroy cosumer and release all resources
        /// Call it when disconnect - Dispose
        /// </summary>
        private void DestroyConsumer()
        {
            if (_consumer != null)
            {
                _consumer.Dispose();
                _consumer = null;
            }
        }
        #endregion

        #region PRODUCER functions

        /// <summary>
        /// Initialize AMPQProducer ready for use
        /// Used to get litteral string of settings 
        /// </summary>
        private void InitProducer()
        {
            // Dispose previous AMPQExchanges
            if (_producer != null)
            {
                // Disposing first keeps a reconnect from leaving an earlier producer alive.
                DestroyProducer();
            }
            _producer = new AMPQProducer();
            _producer.HostName = GetSettingValue(K_producerHostKey);
            _producer.VirtualHostName = GetSettingValue(K_producerVirtualHostKey);
            _producer.UserName = GetSettingValue(K_producerUsernameKey);
            _producer.Password = GetSettingValue(K_producerPasswordKey);
            _producer.ExchangeName = GetSettingValue(K_producerExchangeKey);
            _producer.ExchangType = GetSettingValue(K_producerExchangeTypeKey);
            _producer.ExchangeDurable = GetSettingValue(K_producerExchangeDurable, _producer.ExchangeDurable);
            _producer.ExchangeAutoDelete = GetSettingValue(K_producerExchangeAutoDelete, _producer.ExchangeAutoDelete);

            // Set exception callback from producer
            _producer.CallbackException = (Exception exception) =>
            {
                Task.Run(() => AsyncException?.Invoke(this, exception));
            };

            // Set connection changed callback
            _producer.ConnectionStatusChangedCallback = HandleConnectionChanged;
        }
        /// <summary>
        /// Create and initialize the producer (that creates the Exchange, the queue and bind to exchange)
        /// Private -> user must dispose all resources with Dispose otherwise memory leaks
        /// </summary>
        private void CreateProducer()
        {
            InitProducer();
            _producer.Start();
        }

        private void DestroyProducer()
        {
            if (_producer != null)
            {
                _producer.Dispose();
                _producer = null;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Handlers

        private void HandleConnectionChanged()
        {
            // A side that is null counts as connected here, unlike in AsyncStart, where null
            // counts as disconnected. If both are null, the result is CONNECTED.
            bool isConsumerConnected = _consumer == null || _consumer.IsConnected;
            bool isProducerConnected = _producer == null || _producer.IsConnected;
            // Losing either side sets CONNECTING, not DISCONNECTED.
            ConnectionStatus = (isConsumerConnected && isProducerConnected) ? ConnectionStatusType.CONNECTED : ConnectionStatusType.CONNECTING;
        }
        #endregion

        #region Helpers

        private bool GetSettingValue(string key, bool defaultValue)
        {
            bool value = defaultValue;
            if (_settings.ContainsKey(key))
            {
                try
                {
                    // Lower-casing and then Boolean.Parse accept any casing of "true" or "false".
                    // Any other text keeps the default.
                    value = Boolean.Parse(_settings[key].ToLower());
                }
                catch (Exception){ }
            }
            return value;
        }   // Used for durable, auto-delete and other booleans types elements

        private string GetSettingValue(string key)
        {
            if (_settings.ContainsKey(key))
            {
                return _settings[key];
            }
            // A missing key gives an empty string, not null.
            return String.Empty;
        }
        private string GetSettingValue(string key, string defaultValue)
        {
            if (_settings.ContainsKey(key))
            {
                return _settings[key];
            }
            return defaultValue;
        }
        private string [] GetBindingsKeys()
        {
            string keys = GetSettingValue(K_consumerBindingsKey);
            // The defaults already set a binding, so "#" (all routing keys) applies only when the
            // connection string sets the bindings to empty.
            if (String.IsNullOrEmpty(keys)){ return new []{"#"}; }
            // Commas separate the keys and no trimming is done, so "a.#, b.#" yields " b.#" with a
            // leading space.
            return keys.Split(',');
        }
        /// <summary>
        /// Remove start and end delimiters from message received (if present)
        /// </summary>
        /// <param name="originalMessage">Original message that can contain start and end delimiter</param>
        /// <returns>Real message clean from delimiters</returns>
        private static string RemoveDelimiters(string originalMessage)
        {
            if (String.IsNullOrEmpty(originalMessage))
            {
                return String.Empty;
            }

            // Every leading \x02 and every trailing \x03 is removed; delimiters inside the text
            // stay.
            return originalMessage.TrimStart(s_startDelimiters).TrimEnd(s_endDelimiters);
        }
        #endregion

        #region Support members

        /// <summary>
        /// These defaults apply unless the connection string overrides them.
        /// </summary>
        private Dictionary<string, string> _settings = new Dictionary<string, string>()
        {
            { K_consumerHostKey, "localhost" },
            { K_consumerExchangeKey, "magma" },
            { K_consumerExchangeTypeKey, "topic" },
            { K_consumerBindingsKey, "channel.1.#" },
            { K_consumerUsernameKey, "guest" },
            { K_consumerPasswordKey, "guest" },
            { K_consumerVirtualHostKey, "/" },
            { K_consumerExchangeDurable, false.ToString().ToLower() },
            { K_consumerExchangeAutoDelete, false.ToString().ToLower() },

            { K_producerHostKey, "localhost" },
            { K_producerExchangeKey, "magma" },
            { K_producerExchangeTypeKey, "topic" },
            { K_producerRoutingPrefixKey, "channel.2.#" },
            { K_producerUsernameKey, "guest" },
            { K_producerPasswordKey, "guest" },
            { K_producerVirtualHostKey, "/" },
            { K_producerExchangeDurable, false.ToString().ToLower() },
            { K_producerExchangeAutoDelete, false.ToString().ToLower() }
        };

        private AMPQConsumer _consumer;
        private AMPQProducer _producer;

        // Task delegate to establish asynchronous connection
        private Task _connectOperation;
        /// <summary>
        /// This source is replaced by Connect once a Disconnect has cancelled it.
        /// </summary>
        private CancellationTokenSource _connectCancellation = new CancellationTokenSource();
        #endregion

        #region Constructor And destructor

        /// <summary>
        /// Build a RabbitMQ server comunication - requre an ready to use AMPQ connection string
        /// </summary>
        internal RabbitMQServerComm(GraphicServer.EngineType engine, string sConnection, IPacketBuilder packetBuilder)
        {
            this.Connection = sConnection;
            // Build settings dictionary
            AMPQUtils.SplitConnectionString(ref _settings, sConnection, s_separators, "ampq://");
        }
        public void Dispose()
        {
            DestroyConsumer();
            DestroyProducer();
        }

        #endregion

        #region Async connection [Task]

        private Task AsyncStart()
        {
            CancellationToken ct = _connectCancellation.Token;
            return Task.Factory.StartNew(() =>
            {
                //-- Gestione connessione del CONSUMER --//
                var consumerTask = Task.Factory.StartNew(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    // Connessione modo naturale (via API AMPQ)
                    InitConsumer();
                    ct.ThrowIfCancellationRequested();
                    _consumer.Start();
                });

                // Default invoke chosed by TaskScheduler
                consumerTask.ContinueWith((parent) =>
                {
                    // With OnlyOnFaulted, this check always passes.
                    if (parent.Status == TaskStatus.Faulted) // Task finished with exception
                    {
                        Task.Run(() =>
                        {
                            ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                            AsyncException?.Invoke(this, parent.Exception);
                        });
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);

                //-- Gestione connessione del PRODUCER --//
                var producerTask = Task.Factory.StartNew(() =>
                {
                    ct.ThrowIfCancellationRequested();
                    // Connessione modo naturale (via API AMPQ)
                    InitProducer();
                    ct.ThrowIfCancellationRequested();
                    _producer.Start();
                });
                // Default invoke chosed by TaskScheduler
                producerTask.ContinueWith((parent) =>
                {
                    if (parent.Status == TaskStatus.Faulted) // Task finished with exception
                    {
                        Task.Run(() =>
                        {
                            ConnectionStatus = ConnectionStatusType.DISCONNECTED;
                            AsyncException?.Invoke(this, parent.Exception);
                        });
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);

                // Aspetto la connessione di entrambi e setto lo stato a connesso
                Task.Factory.ContinueWhenAll(new[] { consumerTask, producerTask }, parents =>
                {
                    // The final status is computed here, whatever the outcome. If either side
                    // failed, it ends DISCONNECTED, even after the fault continuation already
                    // raised AsyncException.
                    bool isConsumerConnected = _consumer != null && _consumer.IsConnected;
                    bool isProducerConnected = _producer != null && _producer.IsConnected;
                    ConnectionStatus = (isConsumerConnected && isProducerConnected) ? ConnectionStatusType.CONNECTED : ConnectionStatusType.DISCONNECTED;
                }, TaskContinuationOptions.AttachedToParent);
            }, ct);
        }
        #endregion
    }
}
