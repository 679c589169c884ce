namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Defines the operations available on local collections
	/// </summary>
	public enum LocalCollectionOperations
	{
		/// <summary>
		/// Adds an item to a collection
		/// </summary>
		Add,
		/// <summary>
		/// Replaces an item with another
		/// </summary>
		Replace,
		/// <summary>
		/// Removes an item from a collection
		/// </summary>
		Remove,
		/// <summary>
		/// Resets all collection to new values
		/// </summary>
		Reset
	}
}
