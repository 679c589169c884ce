/*
 * Describes one batch of calculated statistics: its string ID, the context it belongs to, its
 * source and calculation time, and its position in the match by time, phase and tick.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Name = "StatisticBundle", Namespace = "http://www.mediadata.example/cdws/")]
    public class StatisticBundleDTO : DTOBase
    {
        public StatisticBundleDTO()
        {
        }

        /// <summary>
        /// String key that StatisticDTO.StatisticBundleID holds to point at this bundle.
        /// </summary>
        [DataMember]
        public String ID { get; set; }

        [DataMember]
        public Int32 ContextTypeID { get; set; }

        [DataMember]
        public Int32 ContextID { get; set; }

        [DataMember]
        public Int32 StatsBundleID { get; set; }

        [DataMember]
        public String Source { get; set; }

        /// <summary>
        /// A non-nullable DateTime is always written, so an unset one goes out as
        /// DateTime.MinValue; nothing here checks that its Kind is UTC.
        /// </summary>
        [DataMember]
        public System.DateTime CalculationTimeUTC { get; set; }

        [DataMember]
        public Int32 Type { get; set; }

        [DataMember]
        public Nullable<Int32> Tick { get; set; }

        [DataMember]
        public System.DateTime MatchTimeUTC { get; set; }

        [DataMember]
        public String MatchPhaseGUID { get; set; }

        /// <summary>
        /// The phase times are nullable Int64, so a null one is written as nil rather than 0.
        /// </summary>
        [DataMember]
        public Nullable<Int64> PhaseTime { get; set; }

        [DataMember]
        public Nullable<Int64> PhaseTimeRegular { get; set; }

        [DataMember]
        public Nullable<Int64> PhaseTimeInjury { get; set; }
    }
}
