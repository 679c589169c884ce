/*
 * A string name/value pair attached to a statistic; both members are serialized even when null.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Name = "StatisticAttribute", Namespace = "http://www.mediadata.example/cdws/")]
    public class StatisticAttributeDTO : DTOBase
    {
        public StatisticAttributeDTO()
        {
        }

        [DataMember]
        public String Name{ get; set; }

        [DataMember]
        public String Value { get; set; }
    }
}
