/*
 * Bundles a reply about statistics: the statistic types, bundles and statistic values in a fixed
 * element order. Each list is dropped from the output when null, so a reply can carry any subset
 * of the three.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "StatisticsData")]
    public class StatisticsDataDTO : DTOBase
    {
        public StatisticsDataDTO()
        {
        }

        [DataMember(Order = 1, EmitDefaultValue = false)]
        public IEnumerable<StatisticTypeDTO> StatisticsTypes { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public IEnumerable<StatisticBundleDTO> Bundles { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public IEnumerable<StatisticDTO> Statistics { get; set; }
    }
}
