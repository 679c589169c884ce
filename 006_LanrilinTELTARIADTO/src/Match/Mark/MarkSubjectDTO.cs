/*
 * Describes one subject of a mark as three strings: Verb, Type and Value.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{ 
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MarkSubject")]
    public class MarkSubjectDTO : DTOBase
    {        
        [DataMember]
        public String Verb { get; set; }
        [DataMember]
        public String Type { get; set; }
        [DataMember]
        public String Value { get; set; }

    }
     
}
