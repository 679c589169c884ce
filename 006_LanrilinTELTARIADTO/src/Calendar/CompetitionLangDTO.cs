/*
 * Carries one competition's names in a single language, keyed by the CompetitionID and LanguageID
 * pair, as a data contract in the shared service namespace.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// No member sets EmitDefaultValue=false, so a null name is still written as a nil element
    /// instead of being dropped.
    /// </summary>
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "CompetitionLang")]
    [Serializable]
    public class CompetitionLangDTO : DTOBase
    {
        [DataMember]
        public int CompetitionID { get; set; }
        [DataMember]
        public int LanguageID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
        [DataMember]
        public string OfficialName { get; set; }
        [DataMember]
        public string SponsorName { get; set; }
        [DataMember]
        public string AcronymName { get; set; }
    }
}
