/*
 * Sends groups in one payload together with types, teams and standings. GroupDTO holds a TypeID
 * and GroupTeamDTO holds a TeamID, so these lists sit beside the groups that use them. A null list
 * is left out. This type is not marked [Serializable], so binary formatter serialization does not
 * cover it.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name="GroupData")]
    public class GroupDataDTO : DTOBase
    {
        /// <summary>
        /// The Order values set the element sequence on the wire, and renumbering them changes the
        /// contract that existing clients read.
        /// </summary>
        [DataMember(Order=1, EmitDefaultValue=false)]
        public IEnumerable<Lanrilin.TELTARIA.DTO.Config.TypeDTO> Types { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public IEnumerable<Lanrilin.TELTARIA.DTO.Directory.TeamDTO> Teams { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public IEnumerable<Lanrilin.TELTARIA.DTO.Standing.StandingDTO> Standings { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public IEnumerable<GroupDTO> Groups { get; set; }
    }
}
