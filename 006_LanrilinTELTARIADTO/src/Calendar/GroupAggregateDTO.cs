namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;
    /// <summary>
    /// Gathers several groups under one season, an optional competition and one round, with names
    /// and an order. Season, Competition and Round are sent only when set, but their IDs are always
    /// written.
    /// </summary>
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "GroupAggregate")]
    [Serializable]
    public class GroupAggregateDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public int SeasonID { get; set; }
        [DataMember(EmitDefaultValue=false)]
        public SeasonDTO Season { get; set; }
        /// <summary>
        /// Nullable, so an aggregate can sit in a round with no competition. SeasonID and RoundID
        /// are plain ints and serialize as 0 when unset.
        /// </summary>
        [DataMember]
        public int? CompetitionID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public CompetitionDTO Competition { get; set; }
        [DataMember]
        public int RoundID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public RoundDTO Round { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public int? NumOrder { get; set; }
    }
}
