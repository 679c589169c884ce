/*
 * Carries a country for serialization: its code, names, nationality, EU flag, area and two type
 * references. Each reference is sent as a numeric ID, with an optional expanded TypeDTO beside it.
 * Translated texts come as CountryLangDTO items in Multilanguage. The expanded objects and the
 * translation list are left out when null, so a reply can hold the IDs alone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.GeoData
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Country")]
    public class CountryDTO : DTOBase
    {
        public CountryDTO()
        {
        }

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Code { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Nationality { get; set; }

        [DataMember]
        public bool IsEuropeanUnion { get; set; }

        /// <summary>
        /// This ID is nullable, unlike TypeNamesOrderID, so a country can have no continent type at
        /// all.
        /// </summary>
        [DataMember]
        public int? ContinentTypeID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public TypeDTO ContinentType { get; set; }

        [DataMember]
        public int AreaID { get; set; }

        [DataMember]
        public int TypeNamesOrderID { get; set; }

        /// <summary>
        /// The serializer only writes this when it is not null; TypeNamesOrderID is always written,
        /// and its value is 0 when unset.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TypeDTO TypeNamesOrder { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<CountryLangDTO> Multilanguage { get; set; }
    }
}
