/*
 * Describes a status entry: an ID, a status code string, a full name and its abbreviation, a
 * description, and an integer NumOrder that defaults to 0.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "StatusType")]
    public class StatusTypeDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string Status { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string NameAbbreviation { get; set; }
        [DataMember]
        public string StatusDescription { get; set; }
        [DataMember]
        public int NumOrder { get; set; }
    }
}
