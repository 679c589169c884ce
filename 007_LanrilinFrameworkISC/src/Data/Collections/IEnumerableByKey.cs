using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// <para>Interface for the collection object that are sorted</para>
	/// </summary>
	/// <typeparam name="T">Represents the type that is collected which shall implement the <see cref="IMessage">IMessage</see> interface</typeparam>
	public interface IEnumerableByKey<T> : System.Collections.Generic.IEnumerable<T>
	{
		/// <summary>
		/// Access to the item at the specific index on the sorted collection
		/// </summary>
		/// <param name="index">The index</param>
		/// <returns>The item if found, null if not</returns>
		/// <remarks>
		/// <para>This is a pretty expensive operation as it has to enumerate the collection until it
		/// finds the last elementin the collection, getting the prescribed element in the process.
		/// The usage of this method requires a lot of iterations so an efficient support from
		/// the implementer is recommended.</para>
		/// </remarks>
		T ElementAt(int index);

		/// <summary>
		/// Checks what is the key at a specific index in the sorted collection
		/// </summary>
		/// <param name="index">The index</param>
		/// <param name="key">The key</param>
		/// <returns>The key values</returns>
		/// <remarks>
		/// <para>This is a pretty expensive operation as it has to enumerate the collection until it
		/// finds the last elementin the collection, getting the prescribed element in the process.
		/// The usage of this method requires a lot of iterations so an efficient support from
		/// the implementer is recommended.</para>
		/// </remarks>
		KeyValues KeyAt(int index, KeyDefinition key);

		/// <summary>
		/// Returns the number of items enumerable
		/// </summary>
		int CountItems { get; }

        /// <summary>
        /// Returns the minimum value of the specified field
        /// </summary>
        /// <param name="field">The field</param>
        /// <returns>The minimum value</returns>
        object Min(FieldDefinition field);

        /// <summary>
        /// Returns the maximum value of the specified field
        /// </summary>
        /// <param name="field">The field</param>
        /// <returns>The maximum value</returns>
        object Max(FieldDefinition field);
	}
}
