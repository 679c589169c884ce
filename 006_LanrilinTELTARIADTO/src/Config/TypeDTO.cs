/*
 * Describes a generic typed entry: an ID, a type code string, a full name and its abbreviation, a
 * description, and an integer NumOrder.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Type")]
    public class TypeDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string NameAbbreviation { get; set; }
        [DataMember]
        public string TypeDescription { get; set; }
        [DataMember]
        public int NumOrder { get; set; }
    }
}
