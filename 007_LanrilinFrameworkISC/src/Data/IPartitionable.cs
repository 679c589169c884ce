using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// Interface to implement to be able to assign an element to a partition
	/// </summary>
	public interface IPartitionable
	{
		/// <summary>
		/// Returns the values of the fields that compose the specified partition as a string
		/// </summary>
		/// <param name="partition">Partition for which to retrieve the values</param>
		/// <returns>The partition values</returns>
		string GetPartitionValues(PartitionDefinition partition);
	}
}
