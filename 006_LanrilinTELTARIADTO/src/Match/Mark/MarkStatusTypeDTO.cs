/*
 * Pairs a mark status value with its name. The contract uses the name StatusType and the same
 * namespace constant as the Config StatusTypeDTO.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{ 
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "StatusType")]
    public class MarkStatusTypeDTO : DTOBase
    {           
        [DataMember]
        public int Value { get; set; }
        [DataMember]
        public string Name { get; set; }       
    }
}
