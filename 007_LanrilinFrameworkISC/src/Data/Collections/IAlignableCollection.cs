using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Interface that defines the methods that a GenericAlignableCollection shall implement.
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	/// <remarks>
	/// <para>This component makes use of the following other components:</para>
	/// <para><list   type="bullet">
	///               <item>
	///                   <see cref="ICollection&lt;T&gt;">ICollection&lt;T&gt;</see>
	///               </item>
	/// </list></para>
	/// </remarks>
	/// <typeparam name="T">Represents the type that is collected in the collection, which shall implement the <see cref="IMessage">IMessage</see> interface</typeparam>
	public interface IAlignableCollection<T> : ICollection<T> where T : IMessage
	{
		/// <summary>
		/// Determines whether a collection element is contained in the
		/// <see ref="ILocalCollection">ILocalCollection</see>. If the element is found
		/// then it is flagged as removed by altering the change indicator (by default .Changes)
		/// but  internally it's not removed from the collection itself. This is typically
		/// a helper method to be used by those components that needs to complete an alignment process.
		/// </summary>
		/// <param name="searchItem">The item element which must be found in the collection</param>
		/// <param name="key">The key by which perform the search (null ==> use the primary key)</param>
		/// <returns>Whether the element has been found or not</returns>
		bool SoftRemove(T searchItem, KeyDefinition key = null);
	}
}
