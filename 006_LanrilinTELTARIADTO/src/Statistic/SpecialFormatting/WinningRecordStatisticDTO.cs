/*
 * Holds a head-to-head record against one opponent: counts of wins, draws and losses, plus
 * optional goals scored and conceded. Order pins the element sequence.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Statistic.SpecialFormatting
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "WinningRecordStatistic")]
    public class WinningRecordStatisticDTO : DTOBase
    {
        [DataMember(Order = 0)]
        public string OpponentID { get; set; }
 
        [DataMember(Order = 1)]
        public int Won { get; set; }

        [DataMember(Order = 2)]
        public int Draw { get; set; }

        [DataMember(Order = 3)]
        public int Loss { get; set; }

        /// <summary>
        /// Goals and GoalsSuffered are nullable and dropped from the output when null, so a record
        /// can omit goal data while keeping the win, draw and loss counts.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        public int? Goals { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public int? GoalsSuffered { get; set; }
    }
}
