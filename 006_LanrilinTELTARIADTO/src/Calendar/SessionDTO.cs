/*
 * Places a session in an optional season, competition, round and match set, with an order, names
 * and an optional date range. Each link is a nullable ID paired with an object that is dropped
 * when null, while a null ID is still written as a nil element.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Session")]
    [Serializable]
    public class SessionDTO : DTOBase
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
        /// <summary>
        /// MatchSetDTO carries its own SeasonID, CompetitionID and RoundID, and nothing here checks
        /// that they match this session's IDs.
        /// </summary>
        [DataMember]
        public int? MatchSetID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public MatchSetDTO MatchSet { get; set; }
        [DataMember]
        public int? NumOrder { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }
    }
}
