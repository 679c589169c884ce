using Lanrilin.Framework.ISC.Data.Collections.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections.Command
{
	/// <summary>
	/// Defines an enumeration of the supported operations for the collection command specified by
	///	the <see cref="CollectionCommand{T}"/> generic class 
	/// </summary>
    public enum CollectionCommandOperations
	{
		/// <summary>
		/// Defines an Add operation on the collection 
		/// </summary>
		Add,
		/// <summary>
		/// Defines a Clear operation on the collection 
		/// </summary>
        Clear,  // butta fuori tutti gli elementi
		/// <summary>
		/// Defines a Destroy operation on the collection 
		/// </summary>
        Destroy, // distrugge la collezione
		/// <summary>
		/// Defines a Query operation on the collection 
		/// </summary>
        Query,
		/// <summary>
		/// Defines a Remove operation on the collection 
		/// </summary>
        Remove,
		/// <summary>
		/// Defines a Set operation on the collection, like an add/replace
		/// </summary>
        Set,
		/// <summary>
		/// Defines an Update operation on the collection 
		/// </summary>
        Update,
		/// <summary>
		/// Defines that this command shall be handled locally by the collection
		/// </summary>
        Custom,
    }
}
