using Lanrilin.Framework.ISC.Data.Collections;
using Lanrilin.Framework.ISC.Data.Collections.Command;

namespace Lanrilin.Framework.ISC.Data.Collections.Remote
{
    /// <summary>
    /// Interface for a remote collection
    /// </summary>
    /// <typeparam name="T">Collection type</typeparam>
    public interface IRemoteCollection<T> : ICollection<T>
    {
        /// <summary>
        /// Query the remote collection
        /// </summary>
        /// <param name="query">Query to perform</param>
        void Query(Structure.CollectionQuery query);

        /// <summary>
        /// Aborts a remote command
        /// </summary>
        void Abort();

        /// <summary>
        /// Do a command on the collection
        /// </summary>
        /// <param name="serializedCommand">Serialized command</param>
        void Do(byte[] serializedCommand);
    }
}
