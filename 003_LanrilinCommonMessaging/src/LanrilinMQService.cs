using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Lanrilin.Common.Messaging.Channel;
using Lanrilin.Common.Messaging.Consumer;
using Lanrilin.Common.Messaging.Exceptions;
using Lanrilin.Common.Data;
using Lanrilin.Common.Messaging.Serializer;
using Lanrilin.Common.Utilities.Serializer;
using Lanrilin.Common.Utilities.Extensions;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace Lanrilin.Common.Messaging
{
	///<summary>
	///Use to interact with RabbitMQ
	///</summary>
    public class LanrilinMQService : ILanrilinMQService
	{
		private readonly string _applicationKey;
		private readonly Dictionary<string, string> _sourceHostInformations;
		private readonly Uri _rabbitMQHostUri;
		private readonly AbstractChannelManager _channelManager;
		/// <summary>
		/// Maps each assembly referenced by the entry assembly to its version. It is null when
		/// there is no entry assembly.
		/// </summary>
		private readonly Dictionary<string, string> _sourcePackageVersions;

        /// <summary>
        /// Static, so it is shared by all instances. Every constructor replaces it with a new
        /// adapter, and the last service built wins.
        /// </summary>
        internal static AbstractSerializerAdapter DefaultAdapter { get; set; }

		public LanrilinMQService(IModel channel, string applicationKey, Uri rabbitMQHostUri)
		{
			_applicationKey = applicationKey;
			// Does a DNS lookup, so a resolution failure throws out of the constructor.
			_sourceHostInformations = GetSourceHostInformations();
			_sourcePackageVersions = GetSourcePackageVersions();
			_rabbitMQHostUri = rabbitMQHostUri;
			_channelManager = new ChannelManager(channel, applicationKey);

            DefaultAdapter = SerializerAdapter.GetAdapter();
        }

        ///<summary>Publish a message</summary>
        ///<typeparam name="T">The type of the content of the message, this type will be used to deserialize the content of the message</typeparam>
        ///<param name="basicProperties">You can use channle.CreateBasicProperties() from RabbitMQ.Client to create an instance of BasicProperties to specify the properties of the message (es.Persistent)</param>
        ///<param name="exchange"></param>
        ///<param name="routingKey"></param>
        ///<param name="content">The content of the message, this pbject will be seralized with the specified serializer (JSON)</param>
        ///<param name="contentType">The "kind" of message (arbitrary string)</param>
        ///<param name="messagingContractVersion">The version of the messaging interface (if empty the version will be the one of the called assembly).</param>
		///<example>
		///This sample shows how to publish a message
		///<code>
		///	//Create a message
		///	var basicProperties = channelToPublish.CreateBasicProperties();
		///	basicProperties.Persistent = true;
		///
		///	var content = new RegistrationMessage
		///	{	
		///		EventId = evento.Id,
		///		Matches = evento.Eventi.Count(),
		///		Tournaments = evento.Competizioni.Count
		///	};
		///	string contentType = "registration";
		///
		///	//Publish the message
		///	lanrilinMqService.Publish&lt;RegistrationMessage&gt;(basicProperties, "", queueToPublish,"Jackpot.Registration", content, contentType);
		///</code>
		///</example>
        public void Publish<T>(IBasicProperties basicProperties, string exchange, string routingKey, string contentTag, T content, string contentType, string messagingContractVersion = "", bool isSimulationMessage = false)
		{

			if (string.IsNullOrEmpty(messagingContractVersion))
			{
				try
				{
					messagingContractVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				}
				catch
				{
					messagingContractVersion = "";
				}
			}

			// Every message gets a new UUID and a UTC timestamp. The host and package dictionaries
			// are the same instances for every message from this service.
			var mqMessage = new MQMessage<T>()
			{
				UUID = Guid.NewGuid(),
				TimeStamp = DateTime.UtcNow,
				ContentTag = contentTag,
				SourceAppKey = _applicationKey,
				RabbitMQHostUri = _rabbitMQHostUri,
				RoutingKey = routingKey,
				Content = content,
				ContentType = contentType,
				MessagingContractVersion = messagingContractVersion,
				IsSimulationMessage = isSimulationMessage,
				SourceHostInformations = _sourceHostInformations,
				SourcePackageVersions = _sourcePackageVersions
			};

			_channelManager.Publish<T>(basicProperties, exchange, routingKey, mqMessage);
		}

        /// <summary>
        /// Sends content without the MQMessage envelope, so no UUID, timestamp or source metadata
        /// is attached.
        /// </summary>
        public void PublishRaw(IBasicProperties basicProperties, string exchange, string routingKey, object content, string messagingContractVersion = "")
        {
            if (string.IsNullOrEmpty(messagingContractVersion))
            {
                try
                {
                    messagingContractVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch
                {
                    messagingContractVersion = "";
                }
            }

            _channelManager.PublishRaw(basicProperties, exchange, routingKey, content);
        }

		///<summary>Publish asynchronously a message</summary>
		///<typeparam name="T">The type of the content of the message, this type will be used to deserialize the content of the message</typeparam>
		///<param name="basicProperties">You can use channle.CreateBasicProperties() from RabbitMQ.Client to create an instance of BasicProperties to specify the properties of the message (es.Persistent)</param>
		///<param name="exchange"></param>
		///<param name="routingKey"></param>
		///<param name="content">The content of the message, this pbject will be seralized with the specified serializer (JSON)</param>
		///<param name="contentType">The "kind" of message (arbitrary string)</param>
		///<param name="messagingContractVersion">The version of the messaging interface (if empty the version will be the one of the called assembly).</param>
		///<example>
		///This sample shows how to publish a message
		///<code>
		///	//Create a message
		///	var basicProperties = channelToPublish.CreateBasicProperties();
		///	basicProperties.Persistent = true;
		///
		///	var content = new RegistrationMessage
		///	{	
		///		EventId = evento.Id,
		///		Matches = evento.Eventi.Count(),
		///		Tournaments = evento.Competizioni.Count
		///	};
		///	string contentType = "registration";
		///
		///	//Publish the message
		///	lanrilinMqService.PublishAsync&lt;RegistrationMessage&gt;(basicProperties, "", queueToPublish,"Jackpot.Registration", content, contentType);
		///</code>
		///</example>
		public Task PublishAsync<T>(IBasicProperties basicProperties, string exchange, string routingKey, string contentTag, T content, string contentType, string messagingContractVersion = "", bool isSimulationMessage = false)
		{
			// Runs the synchronous Publish on a task. Exceptions surface through the returned
			// task, not at the call site.
			return Task.Factory.StartNew(() => Publish(basicProperties, exchange, routingKey, contentTag, content, contentType, messagingContractVersion, isSimulationMessage));
		}

		///<summary>
		///Starts the consuming, from a there on the specified consumer will receive messages from RabbitMQ
		///</summary>
		///<param name="basicProperties">You can use channle.CreateBasicProperties() from RabbitMQ.Client to create an instance of BasicProperties to specify the properties of the message (es.Persistent)</param>
		///<param name="consumer">The consumer instance that will receive the messages pubblished to RabbitMQ</param>
		///<param name="queue">The name of the queue to use for comunication</param>
		///<param name="exchange">The name of the exchange to use for comunication</param>
		///<param name="routingKey">The name of the routingKey to use for comunication</param>
		///<typeparam name="T">The type of messages consumed by the consumer, this class will be deserialized when a new message arrives</typeparam>
        public void Consume<T>(IBasicProperties basicProperties, IMQConsumer<T> consumer, string queue, string exchange, string routingKey)
		{
			// Registration is delegated unchanged. Queue, exchange and routing key are passed
			// through as given.
			_channelManager.RegisterChannel<T>(basicProperties, consumer,queue, exchange, routingKey);
		}

		///<summary>
		///Starts the consuming, from a there on the specified consumer will receive messages from RabbitMQ
		///</summary>
		///<param name="basicProperties">You can use channle.CreateBasicProperties() from RabbitMQ.Client to create an instance of BasicProperties to specify the properties of the message (es.Persistent)</param>
		///<param name="factory">The consumer factory class that will create an instance of the comsumer that will receive the messages pubblished to RabbitMQ</param>
		///<param name="queue">The name of the queue to use for comunication</param>
		///<param name="exchange">The name of the exchange to use for comunication</param>
		///<param name="routingKey">The name of the routingKey to use for comunication</param>
		///<typeparam name="T">The type of messages consumed by the consumer, this class will be deserialized when a new message arrives</typeparam>
        public void Consume<T>(IBasicProperties basicProperties, IMQConsumerFactory<T> factory, string queue, string exchange, string routingKey)
		{
			_channelManager.RegisterChannel<T>(basicProperties, factory, queue, exchange, routingKey);
		}

		///<summary>
		///Starts the consuming, from a there on the specified consumer will receive messages from RabbitMQ
		///</summary>
		///<param name="basicProperties">You can use channle.CreateBasicProperties() from RabbitMQ.Client to create an instance of BasicProperties to specify the properties of the message (es.Persistent)</param>
		///<param name="consumer">The consumer instance that will receive the messages pubblished to RabbitMQ</param>
		///<param name="queue">The name of the queue to use for comunication</param>
		///<param name="exchange">The name of the exchange to use for comunication</param>
		///<param name="routingKey">The name of the routingKey to use for comunication</param>
        public void Consume(IBasicProperties basicProperties, IMQConsumer consumer, string queue, string exchange, string routingKey)
		{
			// Untyped variant: the consumer receives messages without deserialization to a
			// caller-chosen T.
			_channelManager.RegisterChannel(basicProperties, consumer, queue, exchange, routingKey);
		}

		/// <summary>
		/// Returns null when there is no entry assembly, and then messages carry null
		/// SourcePackageVersions.
		/// </summary>
		private Dictionary<string, string> GetSourcePackageVersions()
		{
			var sourceAssembly = Assembly.GetEntryAssembly();
			if (sourceAssembly is null) { return null; };

			var referencedAssemblies = sourceAssembly.GetReferencedAssemblies();

			// DistinctBy keeps only the first reference per name, so ToDictionary never meets a
			// duplicate key.
			return referencedAssemblies.DistinctBy(x => x.Name).ToDictionary(n => n.Name, v => v.Version.ToString());
		}

		/// <summary>
		/// IPs and aliases are joined with commas. An empty list gives an empty string, never a
		/// missing key.
		/// </summary>
		private Dictionary<string, string> GetSourceHostInformations()
		{
			IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
			string hostName = hostEntry.HostName;
			var ips = new List<string>();
			foreach (IPAddress ip in hostEntry.AddressList)
			{
				ips.Add(ip.ToString());
			}

			var alias = hostEntry.Aliases;

			return new Dictionary<string, string>()
			{
				{ "HostName", hostName },
				{ "IPs", string.Join(",", ips) },
				{ "Aliases", string.Join(",", alias) }
			};
		}
	}
}
