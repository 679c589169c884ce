/*
 * Describes one competition within a season: its identifiers, several name variants, an optional
 * date window, an optional birth-date window for players, and per-language entries.
 */
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;

namespace Lanrilin.TELTARIA.DTO.Calendar
{
    /// <summary>
    /// Single Season competition (population of Season entity)
    /// </summary>  
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Competition")]
    public class CompetitionDTO : DTOBase
    {   
        [DataMember]
        public Int32 ID { get; set; }
        [DataMember]
        public Int32 TypeID { get; set; }
        /// <summary>
        /// Type and Season are left out of the output when null, but TypeID and SeasonID are always
        /// written. A receiver can therefore rely on the IDs even when the related objects were not
        /// filled in.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public CompetitionTypeDTO Type { get; set; }
        [DataMember]
        public Int32 SeasonID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public SeasonDTO Season { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String ShortName { get; set; }
        [DataMember]
        public String OfficialName { get; set; }
        [DataMember]
        public String SponsorName { get; set; }
        [DataMember]
        public String AcronymName { get; set; }
        /// <summary>
        /// These nullable dates have no EmitDefaultValue setting, so a null date is still written
        /// as a nil element rather than omitted.
        /// </summary>
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }
        [DataMember]
        public DateTime? DateOfBirthPlayerFrom { get; set; }
        [DataMember]
        public DateTime? DateOfBirthPlayerTo { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<CompetitionLangDTO> Multilanguage { get; set; }

    }
}
