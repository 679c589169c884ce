/*
 * Identifies the subject of a statistic: a SubjectID string, its SubjectTypeID, an optional parent
 * ID and an optional numeric role. Unlike most contracts here, it does not derive from DTOBase.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Statistic
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Subject")]
    public class StatisticSubjectDetailsDTO
    {
        [DataMember]
        public string ParentID { get; set; }

        /// <summary>
        /// Nullable, so subjects without a role send no role value. It is a plain int, not a role
        /// enum.
        /// </summary>
        [DataMember]
        public int? Role { get; set; }

        [DataMember]
        public string SubjectID { get; set; }

        [DataMember]
        public int SubjectTypeID { get; set; }
    }
}
