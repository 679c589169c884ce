/*
 * One language's name and short name for a group, identified by the GroupID and LanguageID pair.
 * GroupDTO.Multilanguage holds a list of these.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "GroupLang")]
    [Serializable]
    public class GroupLangDTO : DTOBase
    {
        [DataMember]
        public int GroupID { get; set; }
        [DataMember]
        public int LanguageID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ShortName { get; set; }
    }
}
