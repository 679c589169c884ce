/*
 * One entry in a player list: a player with a bib, field position, eligibility and club-since
 * dates, a member type, a staff role and a set of attribute types. Each TypeDTO field is paired
 * with a nullable ID and is written even when null. Only Attributes is omitted when null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.Calendar.PlayerList
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "PlayerListMember")]
    public class PlayerListMemberDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public int PlayerID { get; set; }

        [DataMember]
        public int PlayerListID { get; set; }

        /// <summary>
        /// Held as a string, so the value passes through as text with no numeric check.
        /// </summary>
        [DataMember]
        public string Bib { get; set; }

        [DataMember]
        public int? TypeFieldPosID { get; set; }

        [DataMember]
        public TypeDTO TypeFieldPos { get; set; }

        [DataMember]
        public DateTime? DateEligible { get; set; }

        [DataMember]
        public DateTime? DateClubSince { get; set; }

        [DataMember]
        public int? TypeID { get; set; }

        [DataMember]
        public TypeDTO Type { get; set; }

        [DataMember]
        public int? TypeStaffRoleID { get; set; }

        [DataMember]
        public TypeDTO TypeStaffRole { get; set; }

        /// <summary>
        /// A nullable int with no companion TypeDTO, unlike the other type fields here.
        /// </summary>
        [DataMember]
        public int? TypeMatchPlayerAttributeBW { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<TypeDTO> Attributes { get; set; }
    }
}
