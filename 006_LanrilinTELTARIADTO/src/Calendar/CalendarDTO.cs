/*
 * Bundles calendar data into one serializable message: lookup lists (types, statuses, color
 * patterns, phase types), places and people, teams and standings, the season structure down to
 * sessions, and single containers for statistics and marks plus per-match data. Every member has
 * an explicit Order and EmitDefaultValue set to false. The data contract serializer therefore
 * writes members in Order sequence and leaves out any member that is null. A receiver must read an
 * absent member as not loaded, not as an empty list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Directory;
using Lanrilin.TELTARIA.DTO.GeoData;
using Lanrilin.TELTARIA.DTO.Match;
using Lanrilin.TELTARIA.DTO.Match.Mark;
using Lanrilin.TELTARIA.DTO.People;
using Lanrilin.TELTARIA.DTO.Standing;
using Lanrilin.TELTARIA.DTO.Statistic;
using PhaseType = Lanrilin.TELTARIA.DTO.Config.PhaseTypeDTO;

namespace Lanrilin.TELTARIA.DTO.Calendar
{
    /// <summary>
    /// The contract name Calendar and the shared namespace constant identify this type on the wire,
    /// not the class name. Renaming the class leaves the message unchanged, while changing either
    /// value breaks the contract that clients already use.
    /// </summary>
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Calendar")]
    public class CalendarDTO : DTOBase
    {
        /// <summary>
        /// Collezione di tipi tradotta nella lingua specificata impostata nel RequestContext
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public IEnumerable<TypeDTO> Types { get; set; }
        [DataMember(Order = 2, EmitDefaultValue = false)]
        public IEnumerable<StatusTypeDTO> StatusTypes { get; set; }
        [DataMember(Order = 3, EmitDefaultValue = false)]
        public IEnumerable<ColorPatternDTO> ColorPatterns { get; set; }
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public IEnumerable<PhaseType> PhasesTypes { get; set; }
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public IEnumerable<CountryDTO> Countries { get; set; }
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public IEnumerable<VenueDTO> Venues { get; set; }
        [DataMember(Order = 7, EmitDefaultValue = false)]
        public IEnumerable<StadiumDTO> Stadiums { get; set; }
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public IEnumerable<PersonDTO> Persons { get; set; }
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public IEnumerable<PlayerDTO> Players { get; set; }
        [DataMember(Order = 10, EmitDefaultValue = false)]
        public IEnumerable<StaffDTO> Staffs { get; set; }
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public IEnumerable<OfficialDTO> Officials { get; set; }
        [DataMember(Order = 12, EmitDefaultValue = false)]
        public IEnumerable<TeamDTO> Teams { get; set; }
        [DataMember(Order = 13, EmitDefaultValue = false)]
        public IEnumerable<StandingDTO> Standings { get; set; }
        [DataMember(Order = 14, EmitDefaultValue = false)]
        public IEnumerable<SeasonDTO> Seasons { get; set; }
        [DataMember(Order = 15, EmitDefaultValue = false)]
        public IEnumerable<CompetitionTypeDTO> CompetitionTypes { get; set; }
        [DataMember(Order = 16, EmitDefaultValue = false)]
        public IEnumerable<CompetitionDTO> Competitions { get; set; }
        [DataMember(Order = 17, EmitDefaultValue = false)]
        public IEnumerable<TournamentDTO> Tournaments { get; set; }
        [DataMember(Order = 18, EmitDefaultValue = false)]
        public IEnumerable<RoundTypeDTO> RoundTypes { get; set; }
        [DataMember(Order = 19, EmitDefaultValue = false)]
        public IEnumerable<RoundDTO> Rounds { get; set; }
        [DataMember(Order = 20, EmitDefaultValue = false)]
        public IEnumerable<GroupAggregateDTO> GroupAggregates { get; set; }
        [DataMember(Order = 21, EmitDefaultValue = false)]
        public IEnumerable<GroupDTO> Groups { get; set; }
        [DataMember(Order = 22, EmitDefaultValue = false)]
        public IEnumerable<MatchSetDTO> MatchSets { get; set; }
        [DataMember(Order = 23, EmitDefaultValue = false)]
        public IEnumerable<SessionDTO> Sessions { get; set; }
        /// <summary>
        /// StatisticsData and MarksData are single objects rather than lists. When MarksData is
        /// set, it carries its own lookup lists next to its marks.
        /// </summary>
        [DataMember(Order = 24, EmitDefaultValue = false)]
        public StatisticsDataDTO StatisticsData { get; set; }
        [DataMember(Order = 25, EmitDefaultValue = false)]
        public MarksDataDTO MarksData { get; set; }
        /// <summary>
        /// Orders run from 1 to 26 without gaps. Giving a new member the next number keeps every
        /// existing member in its current place in the serialized output.
        /// </summary>
        [DataMember(Order = 26, EmitDefaultValue = false)]
        public IEnumerable<MatchDataDTO> MatchDatas { get; set; }
    }
    
}
