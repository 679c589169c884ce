using System;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// Interface to implement in order to keep track of the created and last updated times of the entities
	/// </summary>
	public interface IAuthoredItem
	{
		/// <summary>
		/// Returns the created time
		/// </summary>
		DateTime Created { get; }

		/// <summary>
		/// Returns the person who created the item
		/// </summary>
		string CreatedBy { get; }

		/// <summary>
		/// Returns the last updated time
		/// </summary>
		DateTime LastUpdated { get; }

		/// <summary>
		/// Returns the name of the last updater
		/// </summary>
		string LastUpdatedBy { get; }

		/// <summary>
		/// Get the total number of changes (update, create)
		/// </summary>
		int Changes { get; }
	}
}
