/*
 * One computed statistic for a subject: its type, a raw string Value, an optional formatted form,
 * name/value attributes, and the bundle it belongs to, given by ID and optionally as the whole
 * object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    /// <summary>
    /// The KnownType entry lets FormattedValue, declared as object, carry a List of
    /// WinningRecordStatisticDTO and still be serialized and read back.
    /// </summary>
    [DataContract(Name = "Statistic", Namespace = "http://www.mediadata.example/cdws/")]
    [KnownType(typeof(List<SpecialFormatting.WinningRecordStatisticDTO>))]
    public class StatisticDTO : DTOBase
    {
        public StatisticDTO()
        {
        }

        [DataMember]
        public Int32 ID { get; set; }

        [DataMember]
        public StatisticTypeDTO Type { get; set; }

        [DataMember]
        public Int32 SubjectTypeID { get; set; }

        [DataMember]
        public String SubjectID { get; set; }

        [DataMember]
        public String Value { get; set; }

        /// <summary>
        /// Typed object, so the serializer writes the runtime type of the value; a null value is
        /// left out.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public object FormattedValue
        {
            get;
            set;
        }

        [DataMember]
        public IEnumerable<StatisticAttributeDTO> Attributes { get; set; }

        /// <summary>
        /// Holds the same string as StatisticBundleDTO.ID; StatisticBundle may carry the full
        /// bundle next to it.
        /// </summary>
        [DataMember]
        public String StatisticBundleID { get; set; }

        [DataMember]
        public StatisticBundleDTO StatisticBundle { get; set; }
    }
}
