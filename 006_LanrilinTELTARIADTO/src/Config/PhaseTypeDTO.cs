/*
 * Describes a match phase type with an ID, a PhaseType value, an order number, an optional
 * duration and two names.
 */
using System;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Match.Enum;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "PhaseType")]
    public class PhaseTypeDTO : DTOBase
    {        
        [DataMember]
        public int ID { get; set; }
        /// <summary>
        /// Type_Value is a nullable Int32 that is separate from Type. Nothing in this class keeps
        /// the two consistent, so whoever fills the DTO must set both.
        /// </summary>
        [DataMember]
        public Int32? Type_Value { get; set; }
        [DataMember]
        public PhaseType Type { get; set; }
        [DataMember]
        public int NumOrder { get; set; }
        [DataMember]
        public Int64? Duration { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String ShortName { get; set; }
    }
}
