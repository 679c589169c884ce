/*
 * Describes one group in a season and round: its counts of qualifiers and teams, its type, an
 * optional parent GroupAggregateDTO, and optional lists of team slots, standings and per-language
 * names. Every related object and collection sets EmitDefaultValue=false. A caller can send a bare
 * group by leaving them null, and the matching ID fields are still written.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Group")]
    [Serializable]
    public class GroupDTO : DTOBase
    {
        [DataMember]
        public int ID
        { get; set; }

        [DataMember]
        public int SeasonID
        { get; set; }

        [DataMember(EmitDefaultValue=false)]
        public SeasonDTO Season
        { get; set; }

        [DataMember]
        public int? CompetitionID
        { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Calendar.CompetitionDTO Competition
        { get; set; }

        [DataMember]
        public int RoundID
        { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public RoundDTO Round
        { get; set; }

        [DataMember]
        public int? NumOrder
        { get; set; }

        [DataMember]
        public string Name
        { get; set; }

        [DataMember]
        public string ShortName
        { get; set; }

        [DataMember]
        public int? NumQualify
        { get; set; }

        [DataMember]
        public int? NumTeam
        { get; set; }

        [DataMember]
        public int TypeID 
        { get; set; }

        [DataMember(EmitDefaultValue=false)]
        public Config.TypeDTO Type
        { get; set; }

        /// <summary>
        /// Nullable link to GroupAggregateDTO.ID. Null means the group belongs to no aggregate.
        /// </summary>
        [DataMember]
        public int? GroupAggregateID 
        { get; set; }

        [DataMember(EmitDefaultValue=false)]
        public GroupAggregateDTO GroupAggregate
        { get; set; }

        /// <summary>
        /// Declared as IEnumerable, so any collection can be assigned. After deserialization the
        /// serializer picks the concrete type, and code should not assume a particular one.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<GroupTeamDTO> GroupTeams
        { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<Standing.StandingDTO> Standings
        { get; set; }

        /// <summary>
        /// Holds the per-language names, each a GroupLangDTO keyed by GroupID and LanguageID.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<GroupLangDTO> Multilanguage
        { get; set; }
    }
}
