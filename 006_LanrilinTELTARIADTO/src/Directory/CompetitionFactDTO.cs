/*
 * Describes one competition's facts for serialization: a CompetitionID plus an optional Facts
 * list, which the serializer leaves out when it is null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Competition")]
    public class CompetitionFactDTO : DTOBase
    {
        public CompetitionFactDTO()
        {
        }

        [DataMember]
        public int CompetitionID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<FactDTO> Facts { get; set; }
    }
}
