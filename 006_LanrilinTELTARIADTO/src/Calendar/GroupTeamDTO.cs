/*
 * Puts one team into a group at position NumOrder, with its own GroupTeamID. GroupDTO.GroupTeams
 * lists these entries. Unlike GroupDTO, this type is not [Serializable].
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "GroupTeam")]
    public class GroupTeamDTO : DTOBase
    {
        [DataMember]
        public int GroupTeamID { get; set; }
        [DataMember]
        public int TeamID { get; set; }
        [DataMember]
        public int NumOrder { get; set; }
    }
}
