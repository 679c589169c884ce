/*
 * Groups several filter values of one type T into a single serializable filter, and renders them
 * as text for logging.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Common
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "CompositeFilterValueInfo")]
    public class CompositeFilterValueInfoDTO<T> : DTOBase
    {
        [DataMember]
        public IEnumerable<FilterValueInfoDTO<T>> Filters { get; set; }

        /// <summary>
        /// A null Filters prints as "Filters=null". Otherwise the list is passed to DTOBase.Join
        /// with a comma separator.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Filters={0}",
                this.Filters != null ? DTOBase.Join<FilterValueInfoDTO<T>>(",", this.Filters) : "null");
        }
    }
}
