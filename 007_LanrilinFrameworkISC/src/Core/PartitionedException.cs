/*
 * Declares exceptions for partitions a component does not handle; UnhandledPartitionException
 * passes the handled list and rejected partition to its base and names both in the message,
 * joining handled with commas, e.g. "a,b".
 */
namespace Lanrilin.Framework.ISC.Core
{
	public partial class PartitionedException : ISCException
	{
        public string[] HandledPartitions { get; private set; }

        public string Partition { get; private set; }
	}

	public class UnhandledPartitionException : PartitionedException
	{
		public UnhandledPartitionException(string[] handled, string partition)
		: base(handled, partition, "The partition {0} is not among the handled ones {1}", partition, string.Join(",", handled)) 
		{
			
		}

		public UnhandledPartitionException(Logging.Logger logger, string[] handled, string partition)
			: base(logger, handled, partition, "The partition {0} is not among the handled ones {1}", partition, string.Join(",", handled))
		{

		}
	}
}
