/*
 * Carries a number and a name as a serializable pair, with the number held as a 64-bit long.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Common
{ 
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Enum")]
    public class EnumDTO : DTOBase
    {
        [DataMember]
        public long Value { get; set; }
        [DataMember]
        public String Name { get; set; }
    }    

 }
