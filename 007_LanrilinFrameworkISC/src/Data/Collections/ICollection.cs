using System;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Interface that defines the methods the ILocalCollection shall implement to be able to interact
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	/// <typeparam name="T">Represents the type that is published in the collection, which shall implement the <see cref="IMessage">IMessage</see> interface</typeparam>
	public interface ICollection<T> : IDisposable
	{
		/// <summary>
		/// Adds a typed item to the collection 
		/// </summary>
		/// <param name="item">The item to be added to the collection</param>
		void Add(T item);

		/// <summary>
		/// Clear the collection 
		/// </summary>
		void Clear();

		/// <summary>
		/// Removes a specific item from the collection.
		/// </summary>
		/// <param name="searchItem">The item, that has the key, to be removed from the collection</param>
		/// <param name="key">The key by which perform the search (null ==> use the primary key)</param>
		/// <returns>True if the item is successfully removed, false if not</returns>
		bool Remove(T searchItem, KeyDefinition key = null);

		/// <summary>
		/// Set, that is adds or replace in case found, a typed item to the collection 
		/// </summary>
		/// <param name="item">The item to be added or changed to the collection</param>
		/// <param name="key">The key by which perform the set (null ==> use the primary key)</param>
		void Set(T item, KeyDefinition key = null);

		/// <summary>
		/// Set, that is adds or replace in case found, a typed item to the collection 
		/// </summary>
		/// <param name="searchItem">The item that will be searched to be replaced</param>
		/// <param name="item">The item to be added or changed to the collection</param>
		/// <param name="key">The key by which perform the set (null ==> use the primary key)</param>
		void Set(T searchItem, T item, KeyDefinition key = null);

		/// <summary>
		/// Update an item in the collection with the search item provided
		/// </summary>
		/// <param name="searchItem">The search item to be used</param>
		/// <param name="newItem">The item to be updated in the set replacing the found item</param>
		/// <param name="key">The key by which perform the set (null ==> use the primary key)</param>
		/// <returns>True if the item is successfully updated, false if not</returns>
		bool Update(T searchItem, T newItem, KeyDefinition key = null);
	}
}
