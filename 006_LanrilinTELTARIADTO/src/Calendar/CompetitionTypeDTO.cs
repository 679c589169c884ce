/*
 * Describes a kind of competition: its names, player gender and age band, periodicity, team,
 * sub-team and level classifications, and a per-match card count. Each classification is sent
 * twice, as an ID and as an optional Config.TypeDTO.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "CompetitionType")]
    [Serializable]
    public class CompetitionTypeDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string SponsorName { get; set; }
        [DataMember]
        public string OfficialName { get; set; }
        [DataMember]
        public string AcronymName { get; set; }
        [DataMember]
        public string PlayerGender { get; set; }
        /// <summary>
        /// PlayerAgeFrom and PlayerAgeTo are nullable, so either end of the age band can be left
        /// open. A null bound is still written as a nil element.
        /// </summary>
        [DataMember]
        public int? PlayerAgeFrom { get; set; }
        [DataMember]
        public int? PlayerAgeTo { get; set; }
        [DataMember]
        public int Periodicity { get; set; }
        [DataMember]
        public int SubTeamTypeID { get; set; }
        /// <summary>
        /// This object is dropped from the payload when null, so a response can carry only
        /// SubTeamTypeID. TeamType and CompetitionLevelType below follow the same rule.
        /// </summary>
        [DataMember(EmitDefaultValue=false)]
        public Config.TypeDTO SubTeamType { get; set; }
        [DataMember]
        public int TeamTypeID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO TeamType { get; set; }
        /// <summary>
        /// Unlike the team and sub-team IDs, the level ID is nullable, so a competition type can
        /// have no level.
        /// </summary>
        [DataMember]
        public int? CompetitionLevelTypeID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public Config.TypeDTO CompetitionLevelType { get; set; }
        [DataMember]
        public int? NumberCardsSameMatch { get; set; }
    }
}
