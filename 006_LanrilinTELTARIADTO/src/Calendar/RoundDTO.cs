/*
 * Describes a round of play in an optional season, competition and tournament, with a name, order
 * and date range. It also holds sizing counts for groups, group aggregates, match sets, sessions,
 * participants and qualifiers, and squad limits for players fielded, bench, substitutions and
 * staff. It carries level, mode and round-type classifications. GroupDTO, MatchSetDTO and
 * SessionDTO each refer to a RoundDTO, and per-language names arrive through Multilanguage as
 * RoundLangDTO entries.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Round")]
    [Serializable]
    public class RoundDTO : DTOBase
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
        /// <summary>
        /// Unlike SeasonID and CompetitionID, this nullable ID sets EmitDefaultValue=false, so a
        /// null TournamentID is left out of the payload instead of being written as a nil element.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? TournamentID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public TournamentDTO Tournament { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public int? NumOrder { get; set; }
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// Each count is nullable, so null means "not set" and is written differently from an
        /// explicit 0.
        /// </summary>
        [DataMember]
        public int? NumGroupAggregate { get; set; }
        [DataMember]
        public int? NumGroups { get; set; }
        [DataMember]
        public int? NumMatchSets { get; set; }
        [DataMember]
        public int? NumSessions { get; set; }
        [DataMember]
        public int? NumParticipants { get; set; }
        [DataMember]
        public int? NumQualify { get; set; }
        [DataMember]
        public int? NumPlayersFielded { get; set; }
        [DataMember]
        public int? NumPlayerBench { get; set; }
        [DataMember]
        public int? NumGKBench { get; set; }
        [DataMember]
        public int? NumSubst { get; set; }
        [DataMember]
        public int? NumStaff { get; set; }
        [DataMember]
        public int? NumStaffAdd { get; set; }
        /// <summary>
        /// RoundLevelID, RoundModeID and RoundTypeID are plain ints, so every round carries all
        /// three and they serialize as 0 when unset. The matching objects are optional.
        /// </summary>
        [DataMember]
        public int RoundLevelID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO RoundLevel { get; set; }
        [DataMember]
        public int RoundModeID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO RoundMode { get; set; }
        [DataMember]
        public int RoundTypeID { get; set; }
        /// <summary>
        /// Typed as RoundTypeDTO rather than Config.TypeDTO. It is matched through
        /// RoundTypeDTO.RoundTypeID, not an ID property.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public RoundTypeDTO RoundType { get; set; }
        [DataMember(EmitDefaultValue=false)]
        public IEnumerable<RoundLangDTO> Multilanguage { get; set; }
    }
}
