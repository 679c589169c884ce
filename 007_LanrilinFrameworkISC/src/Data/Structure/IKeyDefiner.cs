using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    /// <summary>
    /// Key defines interface
    /// </summary>
    public interface IKeyDefiner
    {
        /// <summary>
        /// Returns the primary key of this definer if defined (null ==> no primary key)
        /// </summary>
        KeyDefinition GetPrimaryKey();

        /// <summary>
        /// Get all the indexes defined by this definer
        /// </summary>
        Dictionary<string, KeyDefinition> GetIndexes();
    }
}
