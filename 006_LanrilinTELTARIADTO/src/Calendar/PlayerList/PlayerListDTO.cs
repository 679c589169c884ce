/*
 * One team's player list, with its type, list type, status, date and members. None of its related
 * objects set EmitDefaultValue=false. A null Team, Type, TypeList, Status or member list is
 * therefore written as a nil element instead of being left out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Directory;
namespace Lanrilin.TELTARIA.DTO.Calendar.PlayerList
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "PlayerList")]
    public class PlayerListDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public int TeamID { get; set; }
        [DataMember]
        public TeamDTO Team { get; set; }

        [DataMember]
        public int? TypeID { get; set; }
        [DataMember]
        public TypeDTO Type { get; set; }

        [DataMember]
        public int? TypeListID { get; set; }
        [DataMember]
        public TypeDTO TypeList { get; set; }

        [DataMember]
        public int StatusID { get; set; }
        [DataMember]
        public StatusTypeDTO Status { get; set; }
        [DataMember]
        public DateTime? DatePlayerList { get; set; }
        /// <summary>
        /// Each member's PlayerListID points back to ID here.
        /// </summary>
        [DataMember]
        public IEnumerable<PlayerListMemberDTO> PlayerListMembers { get; set; }
    }
}
