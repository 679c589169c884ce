/*
 * A tournament within a season and competition, with an optional date range and a type. SeasonID,
 * CompetitionID and TypeID are plain ints. When null, Season and Competition are written as nil
 * elements, while Type is left out. RoundDTO refers to a tournament through TournamentID.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Tournament")]
    [Serializable]
    public class TournamentDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public int SeasonID { get; set; }
        [DataMember]
        public SeasonDTO Season { get; set; }
        [DataMember]
        public int CompetitionID { get; set; }
        [DataMember]
        public CompetitionDTO Competition { get; set; }
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }
        [DataMember]
        public int TypeID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO Type { get; set; }
    }
}
