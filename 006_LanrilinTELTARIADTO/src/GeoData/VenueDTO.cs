/*
 * Carries a venue for serialization: ID, names, code, note, its country as both CountryID and an
 * embedded CountryDTO, and per-language texts as VenueLangDTO items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.GeoData
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Venue")]
    public class VenueDTO : DTOBase
    {
        public VenueDTO()
        {
        }

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public int CountryID { get; set; }

        /// <summary>
        /// This has no EmitDefaultValue setting, so a null Country is still written, unlike
        /// Multilanguage, which is dropped when null.
        /// </summary>
        [DataMember]
        public CountryDTO Country { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string Note { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<VenueLangDTO> Multilanguage { get; set; }
    }
}
