/*
 * Holds the settings and live objects for one connection to a RabbitMQ broker and one exchange on
 * it, shared by the consumer and producer subclasses. Create builds a ConnectionFactory from the
 * settings, opens the connection and a single channel, hooks their events, and declares the
 * exchange; subclasses must call it before using Channel. The event handlers reduce the client's
 * events to two caller-supplied delegates: ConnectionStatusChangedCallback for shutdown, recovery
 * and blocking changes, and CallbackException for errors. Dispose removes those handlers, closes
 * the channel and connection when disposing, and clears the references.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;

namespace Lanrilin.Magma.Common.RabbitMQ
{
    public class AMPQExchangeConnection : IDisposable
    {
        public string HostName 
        {
            get; 
            set;
        } = "localhost";
        public string VirtualHostName 
        { 
            get; 
            set;
        } = "/";
        /// <summary>
        /// When left null, the factory keeps its own default credentials; see Create.
        /// </summary>
        public string UserName 
        {
            get; 
            set;
        }
        public string Password 
        {
            get; 
            set;
        }

        public string ExchangeName
        {
            get; 
            set;
        } = "topic_logs";

        public string ExchangType 
        {
            get; 
            set;
        } = "topic";

        /// <summary>
        /// Both flags default to false. Declaring an exchange that already exists with a different
        /// type or flags is rejected by the broker, and the rejection surfaces as an exception from
        /// Create.
        /// </summary>
        public bool ExchangeDurable 
        {
            get; 
            set;
        }

        public bool ExchangeAutoDelete 
        {
            get; 
            set;
        }


        public ConnectionFactory Factory 
        {
            get; 
            private set;
        }

        public IConnection Connection 
        {
            get; 
            private set;
        }

        public IModel Channel 
        {
            get; 
            private set;
        }



        /// <summary>
        /// False before Create and after Dispose, because Connection is null then; otherwise it
        /// mirrors the connection's open state.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (Connection == null)
                    return false;

                return Connection.IsOpen;
            }
        }

        /// <summary>
        /// Public fields that may stay null. Every handler invokes them with ?., so unset delegates
        /// simply drop the notification.
        /// </summary>
        public Action ConnectionStatusChangedCallback;
        public Action<Exception> CallbackException;


        protected void Create()
        {
            try
            {
                Factory = new ConnectionFactory
                {
                    HostName = HostName,
                    VirtualHost = VirtualHostName
                };
                // Only non-null credentials are copied, so an unset value keeps the
                // ConnectionFactory default instead of overwriting it with null.
                if( UserName != null )
                {
                    Factory.UserName = UserName;
                }
                if( Password != null )
                {
                    Factory.Password = Password;
                }

                // Throws if the broker cannot be reached. The exception propagates to the caller,
                // leaving Factory assigned but Connection and Channel unset.
                Connection = Factory.CreateConnection();

                // topic_logs open a virtual connection
                //
                Channel = Connection.CreateModel();
                // Hooked before the exchange is declared, so callback exceptions raised from here
                // on reach CallbackException.
                Channel.CallbackException += ModelCallbackExceptionEventHandler;


                // topic_logs exchange connection status handling
                //
                Connection.CallbackException += ModelCallbackExceptionEventHandler;
                Connection.ConnectionShutdown += ConnectionShutdownEventHandler;
                Connection.RecoverySucceeded += RecoverySuccededEventHandler;
                Connection.ConnectionRecoveryError += ConnectionRecoveryErrorEventHandler;
                Connection.ConnectionBlocked += ConnectionBlockedErrorEventHandler;
                Connection.ConnectionUnblocked += ConnectionUnblockedErrorEventHandler;


                // declare the exchange
                Channel.ExchangeDeclare(
                    exchange: ExchangeName, 
                    type: ExchangType,
                    durable: ExchangeDurable, 
                    autoDelete: ExchangeAutoDelete
                    );
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        protected  void ModelCallbackExceptionEventHandler(Object sender, CallbackExceptionEventArgs args)
        {
            CallbackException?.Invoke(args.Exception);
        }
        protected void ConnectionShutdownEventHandler(object sender, ShutdownEventArgs args)
        {
            ConnectionStatusChangedCallback?.Invoke();
        }
        protected void RecoverySuccededEventHandler(object sender, EventArgs args)
        {
            ConnectionStatusChangedCallback?.Invoke();
        }
        /// <summary>
        /// Recovery failure reports both signals: first the status change, then the exception.
        /// </summary>
        protected void ConnectionRecoveryErrorEventHandler(object sender, ConnectionRecoveryErrorEventArgs args)
        {
            ConnectionStatusChangedCallback?.Invoke();
            CallbackException?.Invoke(args.Exception);
        }
        protected void ConnectionBlockedErrorEventHandler(object sender, ConnectionBlockedEventArgs args)
        {
            ConnectionStatusChangedCallback?.Invoke();
        }
        protected void ConnectionUnblockedErrorEventHandler(object sender, EventArgs args)
        {
            ConnectionStatusChangedCallback?.Invoke();
        }




        #region IDisposable Support
        private bool disposedValue = false; // Per rilevare chiamate ridondanti

        /// <summary>
        /// Handlers are detached even when disposing is false. In that case the channel and
        /// connection are not disposed, but the references are still dropped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (Connection != null)
                {
                    Connection.ConnectionUnblocked -= ConnectionUnblockedErrorEventHandler;
                    Connection.ConnectionBlocked -= ConnectionBlockedErrorEventHandler;
                    Connection.ConnectionRecoveryError -= ConnectionRecoveryErrorEventHandler;
                    Connection.RecoverySucceeded -= RecoverySuccededEventHandler;
                    Connection.ConnectionShutdown -= ConnectionShutdownEventHandler;
                    Connection.CallbackException -= ModelCallbackExceptionEventHandler;
                }

                if (Channel != null)
                {
                    Channel.CallbackException -= ModelCallbackExceptionEventHandler;
                }

                // The channel is disposed before the connection that owns it.
                if (disposing)
                {
                    Channel?.Dispose();
                    Connection?.Dispose();
                }

                // Clearing these makes IsConnected return false. It also makes the producer's
                // Channel?.BasicPublish skip silently.
                Channel = null;
                Connection = null;
                Factory = null;

                disposedValue = true;
            }
        }

        // Questo codice è stato aggiunto per implementare in modo corretto il criterio Disposable.
        public void Dispose()
        {
            // Non modificare questo codice. Inserire il codice di pulizia in Dispose(bool disposing) sopra.
            Dispose(true);
        }
        #endregion
    }
}
