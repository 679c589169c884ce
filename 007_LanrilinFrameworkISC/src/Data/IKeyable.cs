using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// Interface to implement to be able to reference an element in a set by its key fields
	/// </summary>
	/// <remarks>
	/// <para>Using IKeyable it is possible to</para>
	/// <list type="bullet">
	/// <item><description>Separate the keys from their definition</description></item>
	/// <item><description>Support multiple keys to be used on the same data object</description></item>
	/// </list>
	/// <seealso cref="KeyDefinition"/>
	/// <seealso cref="KeyValues"/>
	/// </remarks>
	public interface IKeyable
	{
		/// <summary>
		/// Returns the values of the fields that compose the specified key as a string
		/// </summary>
		/// <param name="key">Key for which to retrieve the value</param>
		/// <returns>
		/// Serialized fields of the key
		/// </returns>
		/// <seealso cref="KeyDefinition"/>
		/// <seealso cref="KeyValues"/>
		KeyValues GetKeyValues(KeyDefinition key);

		/// <summary>
		/// Fills the internal key buffer with the values of the specified key
		/// </summary>
		/// <param name="values">Sequence of values that compose the key</param>
		/// <seealso cref="KeyDefinition"/>
		/// <seealso cref="KeyValues"/>
		void SetKeyValues(KeyValues values);

	}
}
