/*
 * Common data-contract base for each DTO below, giving subclasses one string-joining helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO
{
    [DataContract(Namespace = "http://www.mediadata.example/cdws/", IsReference = true)]
    public abstract class DTOBase
    {
        public DTOBase()
        {
        }

        /// <summary>
        /// Converts every element with ToString before joining, so Join(",", new[]{1,2}) gives
        /// "1,2"; a null element throws.
        /// </summary>
        protected static String Join<T>(String separator, IEnumerable<T> enumerable)
        {
            var result = String.Join(separator, enumerable.Select(x => x.ToString()).ToArray());
            return result;
        }
    }
}
