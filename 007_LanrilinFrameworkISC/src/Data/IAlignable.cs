using System;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// This interface shall be implemented by all classes that represent a business
	/// object in the context of the Framework for Shared Memory (scratchpad) and
	/// that produce receives alignments.
	/// </summary>
	public interface IAlignable : ISerializable, ICloneable
	{
		/// <summary>
		/// The last time the instance was updated
		/// </summary>
		DateTime LastUpdated { get; }
	}
}
