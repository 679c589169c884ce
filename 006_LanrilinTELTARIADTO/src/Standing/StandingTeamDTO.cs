/*
 * Holds one team's row inside a standing: its team ID and order position, then nullable counts for
 * matches, goals, points and away results, Double coefficients, and tie-break and status flags.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Standing
{
    [DataContract(Name = "StandingTeam", Namespace = "http://www.mediadata.example/cdws/")]
    public class StandingTeamDTO : DTOBase
    {
        public StandingTeamDTO()
        {
        }

        /// <summary>
        /// TeamID and NumOrder are plain Int32, so they are always serialized, and they default to
        /// 0 when never set.
        /// </summary>
        [DataMember]
        public Int32 TeamID { get; set; }

        [DataMember]
        public Int32 NumOrder { get; set; }

        /// <summary>
        /// Every member from here is nullable and keeps the default EmitDefaultValue, so an unset
        /// value is still written, as an explicit nil element.
        /// </summary>
        [DataMember]
        public Nullable<Int32> Rank { get; set; }

        [DataMember]
        public Nullable<Int32> StandingRuleID { get; set; }

        [DataMember]
        public Nullable<Int32> Played { get; set; }

        [DataMember]
        public Nullable<Int32> Won { get; set; }

        [DataMember]
        public Nullable<Int32> Draw{ get; set; }

        [DataMember]
        public Nullable<Int32> Loose { get; set; }

        [DataMember]
        public Nullable<Int32> GoalScored { get; set; }

        [DataMember]
        public Nullable<Int32> GoalConceded { get; set; }

        [DataMember]
        public Nullable<Int32> Points { get; set; }

        [DataMember]
        public Nullable<Int32> DiffGoal{ get; set; }

        [DataMember]
        public Nullable<Int32> GoalAway { get; set; }

        [DataMember]
        public Nullable<Int32> Penalty { get; set; }

        [DataMember]
        public Nullable<Int32> WonAway { get; set; }

        [DataMember]
        public Nullable<Int32> DrawAway { get; set; }

        [DataMember]
        public Nullable<Int32> LooseAway { get; set; }

        [DataMember]
        public Nullable<Int32> DiffGoalBet { get; set; }

        [DataMember]
        public Nullable<Int32> GoalAwayBet { get; set; }

        /// <summary>
        /// The coefficients are the only fractional values in the row, hence Double rather than
        /// Int32.
        /// </summary>
        [DataMember]
        public Nullable<Double> NumCoeff { get; set; }

        [DataMember]
        public Nullable<Double> NumCoeffFairPlay { get; set; }

        [DataMember]
        public Nullable<Double> NumCoeffFairPlayGroup { get; set; }

        [DataMember]
        public Nullable<Int32> DrawingLots { get; set; }

        [DataMember]
        public Nullable<Int32> ManualRank { get; set; }

        /// <summary>
        /// These flags have three values: null means unknown, which is distinct from false.
        /// </summary>
        [DataMember]
        public Nullable<Boolean> IsQualified { get; set; }

        [DataMember]
        public Nullable<Boolean> IsRankConfirmed { get; set; }

        [DataMember]
        public Nullable<Boolean> IsOutOfTournament { get; set; }
    }
}
