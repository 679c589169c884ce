namespace Lanrilin.Framework.ISC.Data.Collections
{
	/// <summary>
	/// Defines the alignment status of the collection
	/// </summary>
    public enum AlignedStatus
	{
		/// <summary>
		/// Alignment has not actually started, eg. the collection is either Stand-Alone or Shared but not Aligned.
		/// </summary>
		Disconnected,

		/// <summary>
		/// Waiting for alignment completation.
		/// </summary>
		Waiting,

		/// <summary>
		/// The collection is considered Aligned and syncronized with the remote counterpart.
		/// </summary>
		Open,

		/// <summary>
		/// Alignment completation is in progress.
		/// </summary>
		Synchronizing
	}
}
