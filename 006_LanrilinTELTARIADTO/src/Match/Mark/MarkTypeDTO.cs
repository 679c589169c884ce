/*
 * Describes a mark type by its 64-bit value and name, with its family and the attribute types it
 * allows. All members are written even when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{
    
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MarkType")]
    public class MarkTypeDTO : DTOBase
    {        
        [DataMember]
        public long Value { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public MarkFamilyTypeDTO Family { get; set; }
        [DataMember]
        public IEnumerable<MarkAttributeTypeDTO> Attributes { get; set; }
    }
}
