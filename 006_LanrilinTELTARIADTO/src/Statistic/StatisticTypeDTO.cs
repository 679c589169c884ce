/*
 * Describes one kind of statistic: its numeric ID, name, description and the subject types it
 * applies to, held in a SubjectTypeCollectionDTO. All four members are written even when null.
 */
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Collections;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "StatisticType")]
    public class StatisticTypeDTO : DTOBase
    {
        public StatisticTypeDTO()
        {
        }

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public SubjectTypeCollectionDTO SubjectTypes { get; set; }
    }
}
