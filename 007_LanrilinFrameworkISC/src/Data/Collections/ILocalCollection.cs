using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Structure;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// <para>Interface definition for those collections resident in the same process</para>
	/// </summary>
	public interface ILocalCollection
	{
		/// <summary>
		/// Returns the definition of the collection
		/// </summary>
		CollectionDefinition Definition { get; }

		/// <summary>
		/// Returns the number of elements in the collection
		/// </summary>
		int Count { get; }
	}

	/// <summary>
	/// Interface that defines the methods the LocalCollection shall implement to be able to interact
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	/// <remarks>
	/// <para>This component makes use of the following other components:</para>
	/// <para><list   type="bullet">
	///               <item>
	///                   <see cref="ICollection&lt;T&gt;">ICollection&lt;T&gt;</see>
	///               </item>
	///
	/// </list></para>
	/// </remarks>
	/// <typeparam name="T">Represents the type that is published in the collection, which shall implement the <see cref="IMessage">IMessage</see> interface</typeparam>
	public interface ILocalCollection<T> : ILocalCollection, ICollection<T>, IDisposable, IEnumerable<T>
	{
		/// <summary>
		/// Event raised before the collection is modified
		/// </summary>
		event EventHandler<LocalCollectionChangingEventArgs<T>> CollectionChanging;

		/// <summary>
		/// Event raised after the collection has been changed
		/// </summary>
		event EventHandler<LocalCollectionChangedEventArgs<T>> CollectionChanged;

		/// <summary>
		/// Determines whether a collection element is contained in the
		/// <see ref="ILocalCollection">ILocalCollection</see>.
		/// </summary>
		/// <param name="searchItem">The item element which must be found in the collection</param>
		/// <param name="key">The key by which perform the contains (null ==> use the primary key)</param>
		/// <returns>Whether the element has been found or not</returns>
		bool Contains(T searchItem, KeyDefinition key = null);

		/// <summary>
		/// Enumerate the collection by a certain key
		/// </summary>
		/// <param name="key">The key</param>
		/// <returns>The enumerator</returns>
		IEnumerableByKey<T> EnumerateBy(KeyDefinition key);

		/// <summary>
		/// Get all keys of a specified key
		/// </summary>
		/// <param name="key">The key</param>
		/// <returns>The key values</returns>
		IEnumerable<KeyValues> GetAllKeys(KeyDefinition key);

		/// <summary>
		/// Gets the object that matches the search object by the specified key.
		/// </summary>
		/// <param name="searchItem">The search object</param>
		/// <param name="key">The key by which perform the search (null ==> use the primary key)</param>
		/// <returns>The found object or null</returns>
		T GetItem(T searchItem, KeyDefinition key = null);

		/// <summary>
		/// Tries to find the object that matches the search object by the primary key
		/// itself.
		/// </summary>
		/// <param name="searchItem">The search object</param>
		/// <param name="key">The key</param>
		/// <param name="foundItem">The found item</param>
		/// <returns>Text if the object has been found or false if not</returns>
		[Obsolete("Use TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null) instead.")]
		bool TryGetItem(T searchItem, KeyDefinition key, out T foundItem);

		/// <summary>
		/// Tries to find the object that matches the search object by the primary key
		/// itself.
		/// </summary>
		/// <param name="searchItem">The search object</param>
		/// <param name="foundItem">The object found if returned true or null if false</param>
		/// <param name="key">The key by which perform the search (null ==> use the primary key)</param>
		/// <returns>Text if the object has been found or false if not</returns>
		bool TryGetItem(T searchItem, out T foundItem, KeyDefinition key = null);
	}
}
