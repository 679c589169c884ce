/*
 * Holds one filter value of type T together with a Negate flag, and formats both for logging.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Common
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "FilterValueInfo")]
    public class FilterValueInfoDTO<T> : DTOBase
    {
        [DataMember]
        public T Value { get; set; }
        [DataMember]
        public bool Negate { get; set; }

        /// <summary>
        /// With Value=5 and Negate=true the result is "Value=5 - Negate=True". A null
        /// reference-type Value prints as "null".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Value={0} - Negate={1}",
                this.Value != null ? this.Value.ToString() : "null",
                this.Negate);
        }
    }
}
