using System;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Messaging.Runtime;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core
{
	// Constructors of the partial exception classes, and the exceptions thrown in the framework
	// that have no class of their own.

	public partial class PartitionedException
	{
		public PartitionedException(string[] handled, string partition, string message, params object[] pars)
			: base(message, pars)
		{
			HandledPartitions = handled;
			Partition = partition;
		}

		public PartitionedException(Logger logger, string[] handled, string partition, string message, params object[] pars)
			: base(logger, message, pars)
		{
			HandledPartitions = handled;
			Partition = partition;
		}
	}

	public abstract partial class PartitionException
	{
		protected PartitionException(PartitionDefinition partition, string message, params object[] pars)
			: base(message, pars)
		{
			Partition = partition;
		}

		protected PartitionException(Logger logger, PartitionDefinition partition, string message, params object[] pars)
			: base(logger, message, pars)
		{
			Partition = partition;
		}
	}

	public partial class CommandException
	{
		public CommandException(string command, string message)
			: base("Unable to perform {0}: {1}", command, message)
		{
		}
	}

	public abstract partial class ComunicationException
	{
		protected ComunicationException(string subject, string partition, EndpointAddress endpoint, string message, Exception innerException, params object[] pars)
			: base(message, innerException, pars)
		{
			Subject = subject;
			Partition = partition;
			Endpoint = endpoint;
		}
	}

	public partial class RegistrationException
	{
		public RegistrationException(ServiceInformation newService, string message, Exception innerException, params string[] pars)
			: base(message, innerException, pars)
		{
			NewService = newService;
		}
	}

	public class CollectionOperationException : ISCException
	{
		public string Operation { get; private set; }

		public CollectionOperationException(string operation, string message, params object[] pars)
			: base("Unable to perform {0}: {1}", operation, string.Format(message, pars))
		{
			Operation = operation;
		}
	}

	public class CollectionInitializeException : ISCException
	{
		public CollectionInitializeException(string message, Exception innerException, params object[] pars)
			: base(message, innerException, pars)
		{
		}
	}

	public class ConflictException : ISCException
	{
		public ConflictException(string message)
			: base("{0}", message)
		{
		}
	}

	public class ConflictResolutionException : ISCException
	{
		public ConflictResolutionException(string message, params object[] pars)
			: base(message, pars)
		{
		}
	}

	public class InitializationException : ISCException
	{
		public InitializationException(string message, Exception innerException)
			: base("{0}", innerException, message)
		{
		}
	}

	public class PluginLoadException : ISCException
	{
		public PluginLoadException(string message, string[] pars)
			: base(message, pars)
		{
		}

		public PluginLoadException(string message, Exception innerException, string[] pars)
			: base(message, innerException, pars)
		{
		}
	}

	public class ParserException : ISCException
	{
		public ParserException(string message, params object[] pars)
			: base(message, pars)
		{
		}

		public ParserException(string message, Exception innerException, params object[] pars)
			: base(message, innerException, pars)
		{
		}
	}
}
