/*
 * Defines a round type for one sport, with a code, names and a sort order. Its key is RoundTypeID,
 * which RoundDTO.RoundTypeID refers to. Its short name is called NameShort, not ShortName as on
 * the other contracts.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "RoundType")]
    [Serializable]
    public class RoundTypeDTO : DTOBase
    {
        [DataMember]
        public int RoundTypeID { get; set; }
        [DataMember]
        public int SportID { get; set; }
        [DataMember]
        public string Code { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string NameShort { get; set; }
        [DataMember]
        public int? NumOrder { get; set; }
    }
}
