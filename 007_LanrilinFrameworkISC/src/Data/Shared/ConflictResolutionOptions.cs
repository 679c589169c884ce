namespace Lanrilin.Framework.ISC.Data.Shared
{
	/// <summary>
	/// <para>Describes the conflict resolution options for the Shared Memory engine</para>
	/// </summary>
    public enum ConflictResolutionOptions
    {
		/// <summary>
		/// <para>In case of conflict the new command shall not be accepted even if fresher</para>
		/// </summary>
        Pessimistic,					// refuse new write if previous one has not been propagated to master

		/// <summary>
		/// <para>In Case of conflict the new command shall overwrite the previous one</para>
		/// </summary>
        Optimistic,						// receiver always overwrite data even if out of sequence

		/// <summary>
		/// <para>In Case of conflict the new command shall not be accepted</para>
		/// </summary>
        ConsistentWrites,				// previous versions overwritten by newest in a exclusive way

		/// <summary>
		/// <para>No conflict detection performed: commands are propagated wiht no added control</para>
		/// </summary>
        NoDetect						// no consistency check on version. Lets commands flow without a runtime consistency, applications must assure it 
    }
}
