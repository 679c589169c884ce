/*
 * Pairs a mark family's 64-bit value with its name.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{  
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MarkFamilyType")]
    public class MarkFamilyTypeDTO :  DTOBase
    {         
        [DataMember]
        public long Value { get; set; }
        [DataMember]
        public string Name { get; set; }
    }
}
