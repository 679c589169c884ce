namespace Lanrilin.Framework.ISC.Data.Shared
{
	/// <summary>
	/// Give info about resolved conflict to potential listeners
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class ConflictResolvedEventArgs<T> :ConflictResolverEventArgs
	{
		/// <summary>
		/// Winner command
		/// </summary>
		public T Winner { get; private set; }

		/// <summary>
		/// Loser command
		/// </summary>
		public T Loser { get; private set; }

		/// <summary>
		/// class constructor
		/// </summary>
		/// <param name="relevance"></param>
		/// <param name="winner"></param>
		/// <param name="loser"></param>
		public ConflictResolvedEventArgs(string relevance, T winner, T loser)
			: base(relevance)
		{
			// Both may be null, since no argument is checked; the relevance goes to the base
			// class.
			Winner = winner;
			Loser = loser;
		}

		
	}
}
