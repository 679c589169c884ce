/*
 * Builds and checks requests for statistics. Each static Create method fills one context type:
 * single match, match evolution, tournament, all-time tournament or several matches. Each then
 * ends with Validate, which enforces the rules for that context and the role/subject pairing and
 * returns the same instance, so callers get either a valid request or an ArgumentException.
 * ConvertRolesToList splits a combined role flag value for that check. ToString dumps every public
 * property by reflection for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.TELTARIA.DTO.Statistic.Enum;
using System.Text;
using Lanrilin.TELTARIA.DTO.Match;
using System.Runtime.Serialization;
using System.Reflection;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "StatisticRequestDTO")]
    public class StatisticRequestDTO : DTOBase
    {
        public StatisticRequestDTO()
        {
        }

        /// <summary>
        /// Caches the reflected property list per instance for ToString. It carries no DataMember
        /// attribute, so the serializer ignores it.
        /// </summary>
        private PropertyInfo[] propertyInfos;

        [DataMember]
        public StatisticRequestContextType ContextType { get; set; }

        /// <summary>
        /// Holds exactly one ID for the Match, Tournament and TournamentAllTime contexts. In the
        /// MultipleMatch context it holds the list of matches.
        /// </summary>
        [DataMember]
        public int[] ContextIDs { get; set; }

        [DataMember]
        public int[] StatisticIDs { get; set; }

        [DataMember]
        public SubjectType SubjectType { get; set; }

        [DataMember]
        public int[] SubjectsIDs { get; set; }

        /// <summary>
        /// Each entry may combine several flag values. Validate expands each entry with
        /// ConvertRolesToList before checking it against SubjectType.
        /// </summary>
        [DataMember]
        public StatisticRoleTypeBW[] RolesTypes { get; set; }

        /// <summary>
        /// When set for Tournament or MultipleMatch, this array must line up one-to-one with
        /// StatisticIDs. It must stay null for Match and TournamentAllTime.
        /// </summary>
        [DataMember]
        public StatisticAggregationMode[] AggregationModes { get; set; }

        [DataMember]
        public PhaseRequestDTO RequestStart { get; set; }

        [DataMember]
        public PhaseRequestDTO RequestEnd { get; set; }

        [DataMember]
        public StatisticRankMode RankMode { get; set; }

        [DataMember]
        public StatisticRankDiscriminant RankDiscriminant { get; set; }

        [DataMember]
        public int RankLimit { get; set; }

        [DataMember]
        public string[] AllowedAttributes { get; set; }

        [DataMember]
        public StatisticAggregationLevel AggregationLevel { get; set; }

        /// <summary>
        /// Builds a match-evolution request for one match. It takes only a start phase, forces
        /// RequestEnd to null, turns ranking off and sets RankLimit to 0. Validate has no
        /// context-specific case for MatchEvolution, so only the StatisticIDs and role checks
        /// apply.
        /// </summary>
        public static StatisticRequestDTO CreateMatchEvolutionRequest(int matchID, int[] statisticsID,
            SubjectType subjectType = SubjectType.All, int[] subjectIDs = null,
            PhaseRequestDTO requestTime = null)
        {
            var request = new StatisticRequestDTO();

            request.ContextIDs = new int[] { matchID };
            request.StatisticIDs = statisticsID;
            request.SubjectType = subjectType;
            request.SubjectsIDs = subjectIDs;
            request.RequestStart = requestTime;
            request.RequestEnd = null;
            request.ContextType = StatisticRequestContextType.MatchEvolution;
            request.RankMode = StatisticRankMode.NoRanking;
            request.RankLimit = 0;

            return request.Validate();
        }

        /// <summary>
        /// When only requestEnd is given, it is moved into requestStart and the end is cleared. For
        /// example, (null, P) becomes (P, null), so a lone phase is always held as RequestStart.
        /// AggregationModes is left null, which the Match rule in Validate requires.
        /// </summary>
        public static StatisticRequestDTO CreateMatchRequest(int matchID, int[] statisticsID,
            SubjectType subjectType = SubjectType.All, int[] subjectIDs = null,
            PhaseRequestDTO requestStart = null,
            PhaseRequestDTO requestEnd = null,
            StatisticRankMode rankMode = StatisticRankMode.NoRanking,
            int rankLimit = 5)
        {
            if (requestStart == null && requestEnd != null)
            {
                requestStart = requestEnd;
                requestEnd = null;
            }

            var request = new StatisticRequestDTO();

            request.ContextIDs = new int[] { matchID };
            request.StatisticIDs = statisticsID;
            request.SubjectType = subjectType;
            request.SubjectsIDs = subjectIDs;
            request.RequestStart = requestStart;
            request.RequestEnd = requestEnd;
            request.ContextType = StatisticRequestContextType.Match;
            request.RankMode = rankMode;
            request.RankLimit = rankLimit;

            return request.Validate();
        }

        /// <summary>
        /// Applies the same end-to-start move as CreateMatchRequest. Any phase given must have a
        /// null PhaseGUID, and the check throws otherwise. The check runs after the move, so a lone
        /// requestEnd with a GUID is reported under the start check.
        /// </summary>
        public static StatisticRequestDTO CreateTournamentRequest(int tournamentId, int[] statisticsID,
            SubjectType subjectType = SubjectType.All, int[] subjectIDs = null,
            PhaseRequestDTO requestStart = null,
            PhaseRequestDTO requestEnd = null,
            StatisticAggregationMode[] aggregationMode = null,
            StatisticRankMode rankMode = StatisticRankMode.NoRanking,
            int rankLimit = 5)
        {
            if (requestStart == null && requestEnd != null)
            {
                requestStart = requestEnd;
                requestEnd = null;
            }

            if (requestStart != null && requestStart.PhaseGUID != null)
                throw new ArgumentException("requestStart.PhaseGUID must be null for tournament requests");
            if (requestEnd != null && requestEnd.PhaseGUID != null)
                throw new ArgumentException("requestStart.PhaseGUID must be null for tournament requests");

            var request = new StatisticRequestDTO();

            request.ContextIDs = new int[] { tournamentId };
            request.StatisticIDs = statisticsID;
            request.SubjectType = subjectType;
            request.SubjectsIDs = subjectIDs;

            request.AggregationModes = aggregationMode;

            request.ContextType = StatisticRequestContextType.Tournament;
            request.RankMode = rankMode;
            request.RankLimit = rankLimit;
            request.RequestStart = requestStart;
            request.RequestEnd = requestEnd;

            return request.Validate();
        }

        /// <summary>
        /// Leaves RequestStart, RequestEnd and AggregationModes at null on the new instance.
        /// Validate demands all three be null for TournamentAllTime.
        /// </summary>
        public static StatisticRequestDTO CreateAllTimeTournamentRequest(int tournamentId, int[] statisticsID,
            SubjectType subjectType = SubjectType.All, int[] subjectIDs = null,
            StatisticRankMode rankMode = StatisticRankMode.NoRanking,
            int rankLimit = 5)
        {
            var request = new StatisticRequestDTO();

            request.ContextIDs = new int[] { tournamentId };
            request.StatisticIDs = statisticsID;
            request.SubjectType = subjectType;
            request.SubjectsIDs = subjectIDs;

            request.ContextType = StatisticRequestContextType.TournamentAllTime;
            request.RankMode = rankMode;
            request.RankLimit = rankLimit;

            return request.Validate();
        }

        /// <summary>
        /// Same phase handling as CreateTournamentRequest. matchIDs is stored as given, and
        /// Validate places no count rule on it for this context.
        /// </summary>
        public static StatisticRequestDTO CreateMultiMatchRequest(int[] matchIDs, int[] statisticsID,
            SubjectType subjectType = SubjectType.All, int[] subjectIDs = null,
            PhaseRequestDTO requestStart = null, PhaseRequestDTO requestEnd = null,
            StatisticAggregationMode[] aggregationMode = null,
            StatisticRankMode rankMode = StatisticRankMode.NoRanking, int rankLimit = 5)
        {
            if (requestStart == null && requestEnd != null)
            {
                requestStart = requestEnd;
                requestEnd = null;
            }

            if (requestStart != null && requestStart.PhaseGUID != null)
                throw new ArgumentException("requestStart.PhaseGUID must be null for MultipleMatch requests");
            if (requestEnd != null && requestEnd.PhaseGUID != null)
                throw new ArgumentException("requestStart.PhaseGUID must be null for MultipleMatch requests");

            return new StatisticRequestDTO
            {
                ContextIDs = matchIDs,
                StatisticIDs = statisticsID,
                SubjectType = subjectType,
                SubjectsIDs = subjectIDs,
                AggregationModes = aggregationMode,
                ContextType = StatisticRequestContextType.MultipleMatch,
                RankMode = rankMode,
                RankLimit = rankLimit,
                RequestStart = requestStart,
                RequestEnd = requestEnd
            }.Validate();
        }

        /// <summary>
        /// Throws ArgumentException on the first broken rule. Otherwise it returns this, which lets
        /// the factories return its result directly. A context type without a case below gets only
        /// the shared checks.
        /// </summary>
        public StatisticRequestDTO Validate()
        {
            // Every context needs at least one statistic, so null and empty arrays are both
            // rejected.
            if (StatisticIDs == null || StatisticIDs.Length == 0)
                throw new ArgumentException("StatisticIDs must contain at least 1 statistic ID.");

            switch (ContextType)
            {
                case StatisticRequestContextType.Match:
                    if (ContextIDs == null || ContextIDs.Length != 1)
                        throw new ArgumentException("ContextIDs must contain exactly 1 match ID.");
                    if (AggregationModes != null)
                        throw new ArgumentException("AggregationMode must be null.");
                    break;
                // Tournament and MultipleMatch share one case, and each check inside tests
                // ContextType to apply only where it belongs.
                case StatisticRequestContextType.Tournament:
                case StatisticRequestContextType.MultipleMatch:
                    if (ContextType == StatisticRequestContextType.Tournament &&
                        (ContextIDs == null || ContextIDs.Length != 1))
                        throw new ArgumentException("ContextIDs must contain exactly 1 tournament ID.");
                    if (SubjectType == SubjectType.PlayersOfTeam &&
                        ContextType == StatisticRequestContextType.MultipleMatch)
                        throw new ArgumentException("SubjectType.PlayersOfTeam is not supported in MultipleMatch for now.");
                    if (SubjectType == SubjectType.SquadListOfTeam &&
                        ContextType == StatisticRequestContextType.MultipleMatch)
                        throw new ArgumentException("SubjectType.SquadListOfTeam is not supported in MultipleMatch for now.");
                    // For example, two StatisticIDs with three AggregationModes throw, while a
                    // null AggregationModes passes.
                    if (AggregationModes != null && AggregationModes.Length != StatisticIDs.Length)
                        throw new ArgumentException("AggregationMode must be of the same length of Statistic IDs.");
                    break;
                case StatisticRequestContextType.TournamentAllTime:
                    if (ContextIDs == null || ContextIDs.Length != 1)
                        throw new ArgumentException("ContextIDs must contain exactly 1 tournament ID.");
                    if (AggregationModes != null)
                        throw new ArgumentException("AggregationMode must be null for TournamentAllTime.");
                    if (RequestStart != null || RequestEnd != null)
                        throw new ArgumentException("RequestStart/RequestEnd must be null for TournamentAllTime.");
                    break;
            }

            // Each role found in a pack must fit SubjectType. SubjectType.All accepts every role
            // listed. Roles not named in the switch keep valid = true and always pass.
            if (RolesTypes != null)
            {
                foreach (var rolePack in RolesTypes)
                {
                    var roles = ConvertRolesToList(rolePack);

                    foreach (var role in roles)
                    {
                        bool valid = true;
                        switch (role)
                        {
                            case StatisticRoleTypeBW.Goalkeeper:
                            case StatisticRoleTypeBW.Defender:
                            case StatisticRoleTypeBW.Midfield:
                            case StatisticRoleTypeBW.Forward:
                                if (!(SubjectType == SubjectType.All ||
                                    SubjectType == SubjectType.Player ||
                                    SubjectType == SubjectType.PlayersOfTeam ||
                                    SubjectType == SubjectType.SquadListOfTeam))
                                    valid = false;
                                break;
                            case StatisticRoleTypeBW.Coach:
                            case StatisticRoleTypeBW.AssistantCoach:
                            case StatisticRoleTypeBW.SecondAssistantCoach:
                            case StatisticRoleTypeBW.StatisticianOrAssistantCoach:
                                if (!(SubjectType == SubjectType.All ||
                                    SubjectType == SubjectType.Staff))
                                    valid = false;
                                break;
                            case StatisticRoleTypeBW.TeamHome:
                            case StatisticRoleTypeBW.TeamAway:
                                if (!(SubjectType == SubjectType.All ||
                                    SubjectType == SubjectType.Team))
                                    valid = false;
                                break;
                            case StatisticRoleTypeBW.Referee:
                                if (!(SubjectType == SubjectType.All ||
                                    SubjectType == SubjectType.Official))
                                    valid = false;
                                break;
                        }

                        // The message names the whole pack rather than the single role that
                        // failed.
                        if (!valid)
                            throw new ArgumentException(String.Format("Role {0} can't be used with SubjectType {1}", rolePack, SubjectType));
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Returns every defined enum value that shares at least one bit with the input, in the
        /// order Enum.GetValues gives. A zero-valued member can never match, and any defined
        /// combined value that overlaps the input is included too.
        /// </summary>
        public static List<StatisticRoleTypeBW> ConvertRolesToList(StatisticRoleTypeBW roles)
        {
            List<StatisticRoleTypeBW> result = new List<StatisticRoleTypeBW>();

            foreach (StatisticRoleTypeBW role in System.Enum.GetValues(typeof(StatisticRoleTypeBW)))
            {
                if ((role & roles) != 0)
                    result.Add(role);
            }

            return result;
        }

        /// <summary>
        /// Lists each public property as "Name: value" on its own line. Array elements are joined
        /// with a trailing ", ", for example "ContextIDs: 7, 9, ". A null array prints "(null)",
        /// and a null element inside an array prints "(null), ".
        /// </summary>
        public override string ToString()
        {
            // Filled on first use and reused afterwards. GetType returns the runtime type, so a
            // subclass's properties are listed too.
            if (propertyInfos == null)
                propertyInfos = this.GetType().GetProperties();

            StringBuilder sb = new StringBuilder();
            
            foreach (PropertyInfo propInfo in propertyInfos)
            {
                if (propInfo.PropertyType.IsArray)
                {
                    var array = (Array)propInfo.GetValue(this, null);
                    if (array != null)
                    {
                        sb.Append(propInfo.Name + ": ");
                        for (int i = 0; i < array.Length; i++)
                        {
                            var val = array.GetValue(i);
                            if (val != null)
                                sb.Append(val.ToString() + ", ");
                            else
                                sb.Append("(null), ");
                        }
                    }
                    else
                        sb.Append(propInfo.Name + ": (null)");
                    sb.AppendLine();
                }
                else
                {
                    // Null non-array values are replaced by the text "(null)" before ToString, so
                    // this line never dereferences null.
                    var val = propInfo.GetValue(this, null) ?? "(null)";
                    sb.AppendLine(propInfo.Name + ": " + val.ToString());
                }
            }

            return sb.ToString();
        }
    }
}
