namespace Lanrilin.Framework.ISC.Data.Structure
{
    /// <summary>
    /// Partition definer interface
    /// </summary>
    public interface IPartitionDefiner
    {
        /// <summary>
        /// Returns partition definition (null ==> no partition definition)
        /// </summary>
        PartitionDefinition GetPartitionDefinition();
    }
}
