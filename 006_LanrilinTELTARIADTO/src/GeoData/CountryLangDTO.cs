/*
 * Holds one language's version of a country's texts: Name, DisplayName, Nationality and Code.
 * CountryID and LanguageID tie it to a country and a language. Instances are sent inside
 * CountryDTO.Multilanguage.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.GeoData
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "CountryLang")]
    public class CountryLangDTO : DTOBase
    {
        public CountryLangDTO()
        {
        }

        [DataMember]
        public int CountryID { get; set; }

        [DataMember]
        public int LanguageID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Nationality { get; set; }

        [DataMember]
        public string Code { get; set; }
    }
}
