using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match
{
    /// <summary>
    /// A phase bound of a statistic or mark request. Tournament and multi-match requests leave
    /// PhaseGUID null.
    /// </summary>
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "PhaseRequest")]
    public class PhaseRequestDTO : DTOBase
    {
        [DataMember]
        public String PhaseGUID { get; set; }

        public override string ToString()
        {
            return String.Format("PhaseGUID={0}", this.PhaseGUID ?? "null");
        }
    }
}
