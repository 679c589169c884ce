using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Storage 
{
	/// <summary>
	/// Defines if the data kept after the storage closes it.
	/// </summary>
    public enum FormerStorageStatus
    {
		/// <summary>
		/// Not inizialized.
		/// </summary>
        None,

		/// <summary>
        /// Data kept and pre-loaded in the storage (e.g. file system).
		/// </summary>
        Kept,

		/// <summary>
		/// New storage.
		/// </summary>
        Discarded,

		/// <summary>
		/// New or old storage without data (explicit reset).
		/// </summary>
        DiscardedByRequest
	}
	
	/// <summary>
    /// Generic storage interface.
	/// </summary>
    /// <typeparam name="T">The data type</typeparam>
    public interface IStorage<T> : ILocalCollection<T>  
        where T : class, IStorable, ISerializable
    {
		/// <summary>
        /// Create a new (or inherit existing) storage for a collection.
		/// </summary>
		/// <param name="definition">The collection definition</param>
		/// <param name="prototype">The storable prototype</param>
        /// <param name="discard">If true, discard former data</param>
		/// <returns>The <see cref="FormerStorageStatus"/></returns>
		FormerStorageStatus Create(CollectionDefinition definition, T prototype, bool discard);

		/// <summary>
		/// Returns the number of items in storage
		/// </summary>
		/// <param name="definition">The collection definition</param>
        /// <param name="storageIdentifier">The storage identifier within the collection</param>
        /// <returns>The number of items in storgage</returns>
        int GetCount(CollectionDefinition definition, string storageIdentifier);

		/// <summary>
		/// Performs a query
		/// </summary>
		/// <param name="query">The query key definition</param>
        /// <returns>The enumeration result</returns>
		IEnumerableByKey<T> Query(CollectionQuery query);

		/// <summary>
		/// Flushes internal buffers if any
		/// </summary>
        void Flush();
    }
}
