using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    /// <summary>
    /// Interface that defines a collection by providing fields, key and partition definition
    /// </summary>
    public interface ICollectionDefiner : IFieldsDefiner, IKeyDefiner, IPartitionDefiner
    {
        /// <summary>
        /// Returns the collection definition
        /// </summary>
        CollectionDefinition GetCollectionDefinition();
    }
}
