/*
 * One language's name, short name and print name for a round, keyed by RoundID and LanguageID.
 * RoundDTO.Multilanguage carries a list of these.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "RoundLang")]
    [Serializable]
    public class RoundLangDTO : DTOBase
    {
        [DataMember]
        public int RoundID { get; set; }
        [DataMember]
        public int LanguageID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string PrintName { get; set; }
    }
}
