/*
 * Declares partition-related exceptions: PartitionException exposes the affected
 * PartitionDefinition, and InvalidPartionException forwards a partition, format and string values
 * to it, optionally with a specific logger.
 */
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Framework.ISC.Core
{
	public abstract partial class PartitionException : ISCException
	{
        public PartitionDefinition Partition { get; private set; }
	}

	public class InvalidPartionException : PartitionException
	{
		public InvalidPartionException(PartitionDefinition partition, string message, params string[] pars)
			: base(partition, message, pars)
		{
		}

		public InvalidPartionException(Logger logger, PartitionDefinition partition, string message, params string[] pars)
			: base(logger, partition, message, pars)
		{
		}
	}
}
