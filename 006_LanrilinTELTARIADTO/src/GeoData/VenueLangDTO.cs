/*
 * Holds one language's Name and DisplayName for a venue, linked by VenueID and LanguageID;
 * instances are carried in VenueDTO.Multilanguage.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.GeoData
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "VenueLang")]
    public class VenueLangDTO : DTOBase
    {
        public VenueLangDTO()
        {
        }

        [DataMember]
        public int VenueID { get; set; }

        [DataMember]
        public int LanguageID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
