using System;

namespace Lanrilin.Framework.ISC.Data.Command
{
    /// <summary>
    /// Interface that defines a command that is shared on the network and is kept for versioning purposes in the collection.
    /// </summary>
    public interface ISharedCommand : ICommand
    {
        /// <summary>
        /// Command status
        /// </summary>
        SharedCommandStatus Status { get; set; }

        /// <summary>
        /// Version relevance group identifier (when there are multiple writers in the same collection)
        /// </summary>
        string Relevance {get; set;}

        /// <summary>
        /// Returns an identifier for the version relevance
        /// </summary>
        string Identifier { get;}

        /// <summary>
        /// Checks if this command conflicts an other one
        /// </summary>
        /// <param name="other">The other command in conflict (on which the commit/reject shall be done)</param>
        /// <returns>True if the conflict resolution on shared memory collection side is to commit, false for reject</returns>
        bool ConflictsWith(ISharedCommand other);
    }
}
