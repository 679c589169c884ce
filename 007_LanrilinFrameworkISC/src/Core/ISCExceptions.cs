/*
 * Defines the framework's specific exceptions, each fixing a message format and passing its values
 * to an ISCException constructor, directly or through an intermediate type. The base overload
 * chosen decides the side effects: plain message overloads log through the shared "Exception"
 * logger and raise ISCContext.Thrown, Logger overloads write to the supplied logger and raise
 * Thrown, bool overloads given false skip both, and the parameterless one does neither. Several
 * types form small hierarchies, so a catch for a base type also catches its derived ones.
 */
using System;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core
{
	public class UndefinedFieldAccessException : ISCException
	{
		/// <summary>
		/// Logs and raises Thrown on construction; field fills {0}, e.g. "Cannot access field Price
		/// since it's undefined".
		/// </summary>
		public UndefinedFieldAccessException(string field)
			: base("Cannot access field {0} since it's undefined", field)
		{
		}
	}

	/// <summary>
	/// A catch for CollectionOperationException also catches this; operation and the fixed text go
	/// to that type's constructor.
	/// </summary>
	public class WrongCollectionArgumentsException : CollectionOperationException
	{
		public WrongCollectionArgumentsException(string operation)
			: base(operation, "Wrong number of items specified")
		{
		}
	}

	public class SharedNotFoundException : ISCException
	{
		/// <summary>
		/// Writes through the supplied logger rather than the shared one, so logger must not be
		/// null; sharedName fills {0}.
		/// </summary>
		public SharedNotFoundException(Logger logger, string sharedName)
			: base(logger, "No shared found with the specified relevance {0}", sharedName)
		{
		}
	}

	public class ExpiredConfirmationTimeException<T> : ISCException
	{
		public T[] Expired { get; private set; }

		/// <summary>
		/// Uses the parameterless base, so nothing is logged, Thrown is not raised and the message
		/// stays the default one. Expired keeps the caller's array reference, not a copy.
		/// </summary>
		public ExpiredConfirmationTimeException(T[] expired)
		{
			Expired = expired;
		}
	}

	public class KeyUndefinedException : ISCException
	{
		public KeyUndefinedException(string key)
			: base("Undefined key {0} in collection definition", key)
		{
		}
	}

	public class InvalidKeyFieldException : ISCException
	{
		public InvalidKeyFieldException(string field)
			: base("Invalid key definition insisting on field {0} not defined in the collection", field)
		{
		}
	}

	public class InvalidFieldException : ISCException
	{
		/// <summary>
		/// message is itself the format string, with field filling {0}; a message with other
		/// placeholders or stray braces makes string.Format throw before the exception exists.
		/// </summary>
		public InvalidFieldException(string message, string field)
			: base(message, field)
		{
		}
	}

	public partial class CommandException : ISCException
	{
		public CommandException(Logger logger, string command, string message)
			: base(logger, "Unable to perform {0}: {1}", command, message)
		{
		}
	}

	public class UnknownCommandException : CommandException
	{
		public UnknownCommandException(Logger logger, string command)
			: base(logger, command, "Unknown command")
		{
		}

		/// <summary>
		/// message is formatted with pars here, before it reaches the CommandException constructor.
		/// </summary>
		public UnknownCommandException(string command, string message, params object[] pars)
			: base(command, string.Format(message, pars))
		{
		}
	}

	public class WrongCommandArgumentsException : CommandException
	{
		public WrongCommandArgumentsException(string command)
			: base(command, "Wrong number of items specified")
		{
		}
	}

	public class CommandNotAllowedException : CommandException
	{
		public CommandNotAllowedException(string command)
			: base("Command not allowed", command)
		{
		}
	}

	public class InvalidStorageException : ISCException
	{
		public InvalidStorageException(string id, string reason)
			: base("The storage {0} cannot be used: {1}", id, reason)
		{
		}
	}

	public abstract partial class ComunicationException : ISCException
	{
		public string Subject { get; private set; }

		public string Partition { get; private set; }

		public EndpointAddress Endpoint { get; private set; }
	}

	public class ClientCreateException : ComunicationException
	{
		/// <summary>
		/// enpoint.ToString() runs while the base arguments are built, so a null endpoint throws
		/// NullReferenceException before any logging; the same holds for the other types here that
		/// take an endpoint.
		/// </summary>
		public ClientCreateException(string subject, string partition, EndpointAddress enpoint, Exception innerException)
			: base(subject, partition, enpoint, "Client creation on subject {0}.{1} failed on endpoint {2}", innerException, subject, partition, enpoint.ToString())
		{
		}
	}

	public class ClientDistroyException : ComunicationException
	{
		public ClientDistroyException(string subject, string partition, EndpointAddress enpoint, Exception innerException)
			: base(subject, partition, enpoint, "Client removal on subject {0}.{1} failed on endpoint {2}", innerException, subject, partition, enpoint.ToString())
		{
		}
	}

	public class ServiceCreateException : ComunicationException
	{
		/// <summary>
		/// Passes "*" as partition and null for endpoint and inner exception; the subject is the
		/// only message value.
		/// </summary>
		public ServiceCreateException(string subject)
			: base(subject, "*", null, "Unable to create service on subject {0}. See log for details", null, subject)
		{
		}
	}

	public class ServiceActivateException : ComunicationException
	{
		public ServiceActivateException(string subject)
			: base(subject, "*", null, "Unable to activate service on subject {0}", null, subject)
		{
		}

		/// <summary>
		/// Same message as the overload above, with the cause kept as InnerException.
		/// </summary>
		public ServiceActivateException(string subject, Exception innerException)
			: base(subject, "*", null, "Unable to activate service on subject {0}", innerException, subject)
		{
		}
	}

	public class PartialServiceActivateException : ComunicationException
	{
		public PartialServiceActivateException(string subject, string partition, EndpointAddress enpoint, Exception innerException)
			: base(subject, partition, enpoint, "Part of a service activation on subject {0}.{1} failed on endpoint {2}", innerException, subject, partition, enpoint.ToString())
		{
		}
	}

	public class PartialServiceShutdownException : ComunicationException
	{
		public PartialServiceShutdownException(string subject, string partition, EndpointAddress enpoint, Exception innerException)
			: base(subject, partition, enpoint, "Part of a service shutdown on subject {0}.{1} failed on endpoint {2}", innerException, subject, partition, enpoint.ToString())
		{
		}
	}

	public class EndpointException : ISCException
	{
		/// <summary>
		/// Goes through the inner-exception overload, so the logged text is ToIndentedMessage of
		/// this exception, listing each nested message.
		/// </summary>
		public EndpointException(EndpointAddress endpoint, Exception innerException)
			: base("Unable to create the endpoint {0} on the messaging provider", innerException, endpoint.ToString())
		{
		}
	}

	public class InvalidStatusException : ISCException
	{
		public InvalidStatusException(string status, string operation)
			: base("Invalid status {0} for operation {1}", status, operation)
		{
		}

		/// <summary>
		/// Adds the partition to the message; both overloads log and raise Thrown.
		/// </summary>
		public InvalidStatusException(string status, string partition, string operation)
			: base("Invalid status {0} of partition {1} for operation {2}", status, partition, operation)
		{
		}
	}

	public class MessageNotAcceptedException : ISCException
	{
		public string Scope { get; private set; }

		public string Subject { get; private set; }

		public string Partition { get; private set; }

		/// <summary>
		/// message is passed as the value of a fixed "{0}" format, so braces in it are copied
		/// literally instead of being parsed by string.Format.
		/// </summary>
		public MessageNotAcceptedException(string scope, string subject, string partition, string message, Exception innerException)
			: base("{0}", innerException, message)
		{
			Scope = scope;
			Subject = subject;
			Partition = partition;
		}
	}

	public class MessageMismatchException : ISCException
	{
		/// <summary>
		/// type fills {0}; the inner exception's message chain is logged as well.
		/// </summary>
		public MessageMismatchException(string type, Exception innerException)
			: base("Message mismatch on type {0}. Is the message definition coherent on both the endpoint?", innerException, type)
		{
		}
	}

	public class ConnectionDroppedException : ISCException
	{
		/// <summary>
		/// Passes log false: nothing is logged and Thrown is not raised, unlike most types here.
		/// </summary>
		public ConnectionDroppedException()
			: base(false, "Connection dropped")
		{
		}
	}

	public class ConnectionFailedException : ISCException
	{
		/// <summary>
		/// Also constructed silently, like ConnectionDroppedException.
		/// </summary>
		public ConnectionFailedException()
			: base(false, "Connection failed")
		{
		}
	}

	public partial class RegistrationException : ISCException
	{
		public ServiceInformation NewService { get; private set; }
	}

	public class RegistrationClashException : RegistrationException
	{
		public ServiceInformation OldService { get; private set; }

		/// <summary>
		/// OldService keeps the second service passed; the base receives newService, the message, a
		/// null inner exception and pars.
		/// </summary>
		public RegistrationClashException(ServiceInformation newService, ServiceInformation oldService, string message, params string[] pars)
			: base(newService, message, null, pars)
		{
			OldService = oldService;
		}
	}

	public class DoubleRegistrationException : RegistrationException
	{
		/// <summary>
		/// r.Subject fills {0} and interfaces {1}; r must not be null since Subject is read while
		/// building the base arguments.
		/// </summary>
		public DoubleRegistrationException(ServiceInformation r, string interfaces)
			: base(r, "The service started on subject {0} tried to register twice the interface {1}", null, r.Subject, interfaces)
		{
		}
	}

	public class DoubleDeregistrationException : DoubleRegistrationException
	{
		/// <summary>
		/// Reuses the DoubleRegistrationException constructor, so it carries the same message text
		/// and is caught by handlers for that type.
		/// </summary>
		public DoubleDeregistrationException(ServiceInformation data, string interfaces)
			: base(data, interfaces)
		{
		}
	}

	public class OperationOutOfTimeException : ISCException
	{
		/// <summary>
		/// The text reads timeout as milliseconds, e.g. operation "Send" and 5000 give "Operation
		/// Send went out of time 5000ms".
		/// </summary>
		public OperationOutOfTimeException(string operation, int timeout)
			: base("Operation {0} went out of time {1}ms", operation, timeout.ToString())
		{
		}
	}

	public class ResultNotReceivedException : ISCException
	{
		public ResultNotReceivedException(string operation)
			: base("Result of {0} expected but not found", operation)
		{
		}

		/// <summary>
		/// reason fills {1}; the one-argument overload above states only that the result was
		/// missing.
		/// </summary>
		public ResultNotReceivedException(string operation, string reason)
			: base("Result of {0} not received because {1}", operation, reason)
		{
		}
	}

	public class NotMonitorableException : ISCException
	{
		public NotMonitorableException(string className)
			: base("{0} isn't a monitorable class", className)
		{
		}
	}

	public class ActivePassiveUnsupportedException : ISCException
	{
		/// <summary>
		/// No values: the fixed text goes through string.Format with an empty argument list and
		/// comes out unchanged, as it holds no braces.
		/// </summary>
		public ActivePassiveUnsupportedException()
			: base("Active/Passive management in not supported since the service is not controllable")
		{
		}
	}

	public class ServicePausedException : ISCException
	{
		public ServicePausedException()
			: base("Service is paused")
		{
		}
	}

	public class TCPSendFailedException : ISCException
	{
		/// <summary>
		/// Logs through the shared "Exception" logger, while the overload below writes to the
		/// logger given.
		/// </summary>
		public TCPSendFailedException(string message, params object[] pars)
			: base(message, pars)
		{
		}

		public TCPSendFailedException(Logger logger, string message, params object[] pars)
			: base(logger, message, pars)
		{
		}
	}
}
