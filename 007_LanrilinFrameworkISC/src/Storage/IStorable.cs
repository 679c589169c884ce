using System;
using Lanrilin.Framework.ISC.Data;

namespace Lanrilin.Framework.ISC.Storage
{
	/// <summary>
	/// Specifies that a class can be serialized and deserialized
    /// into <see cref="Storable"/>
	/// </summary>
	public interface IStorable : IKeyable, IPartitionable, ICloneable
    {
		/// <summary>
        /// Populate this instance with the serialized data of a <see cref="Storable"/> instance
		/// </summary>
		/// <param name="storable">The data to fill this instance with</param>
        void FromStorable(Storable storable);

		/// <summary>
        /// Gets a <see cref="Storable"/> out of this instance
		/// </summary>
        /// <returns>A <see cref="Storable"/> instance with this instance data</returns>
		Storable ToStorable();
	}
}
