using System.Collections.Generic;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Command;
using Lanrilin.Framework.ISC.Storage;

namespace Lanrilin.Framework.ISC.Data.Collections.Command
{
    /// <summary>
    /// IDevicable interface for collections 
    /// </summary>
    /// <typeparam name="T">Type of the collection</typeparam>
    public interface IDevicableCollection<T> : IDevicable
        where T : class, IMessage, IStorable, new ()
    {
        /// <summary>
        /// Collection definition
        /// </summary>
        CollectionDefinition Definition { get; }

        /// <summary>
        /// Execute a command on the collection
        /// </summary>
        /// <param name="command">Collection command</param>
        /// <param name="results">Results of the command execution</param>
        /// <returns>TRUE if successfull, FALSE otherwise</returns>
        bool Perform(CollectionCommand<T> command, out IEnumerable<T> results);
    }
}
