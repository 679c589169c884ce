/*
 * Describes a set of matches inside an optional season, competition and round, with names, a media
 * name, a session count, an optional date range and an optional type. A related object is dropped
 * from the payload when null, but a null nullable ID is still written as a nil element. SessionDTO
 * points here through MatchSetID.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "MatchSet")]
    [Serializable]
    public class MatchSetDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public int? SeasonID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public SeasonDTO Season { get; set; }
        [DataMember]
        public int? CompetitionID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public CompetitionDTO Competition { get; set; }
        [DataMember]
        public int? RoundID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public RoundDTO Round { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public int? NumOrder { get; set; }
        [DataMember]
        public string MediaName { get; set; }
        [DataMember]
        public int? NumSession { get; set; }
        /// <summary>
        /// DateFrom and DateTo are independent nullables, and nothing here checks that DateFrom
        /// comes before DateTo.
        /// </summary>
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }
        [DataMember]
        public int? TypeID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO Type { get; set; }
        /// <summary>
        /// This is the only non-nullable key on the type. It serializes as 0 when unset and has no
        /// companion object.
        /// </summary>
        [DataMember]
        public int MatchSetFormatID { get; set; }
    }
}
