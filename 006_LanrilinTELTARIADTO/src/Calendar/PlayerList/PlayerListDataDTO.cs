/*
 * Sends player lists in one payload together with the types, status types, countries, teams,
 * persons, players and staff that sit beside them, in the member Order given.
 */
using System.Collections.Generic;
using Lanrilin.TELTARIA.DTO.Config;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Directory;
using Lanrilin.TELTARIA.DTO.People;
namespace Lanrilin.TELTARIA.DTO.Calendar.PlayerList
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "PlayerListData")]
    public class PlayerListDataDTO : DTOBase
    {
        /// <summary>
        /// The Order values fix the wire sequence, and renumbering them changes what existing
        /// clients read.
        /// </summary>
        [DataMember(Order=1, EmitDefaultValue=false)]
        public IEnumerable<TypeDTO> Types { get; set; }

        [DataMember(Order=2, EmitDefaultValue=false)]
        public IEnumerable<StatusTypeDTO> StatusTypes { get; set; }

        [DataMember(Order=3, EmitDefaultValue=false)]
        public IEnumerable<Lanrilin.TELTARIA.DTO.GeoData.CountryDTO> Countries { get; set; }

        [DataMember(Order=4, EmitDefaultValue=false)]
        public IEnumerable<TeamDTO> Teams { get; set; }

        [DataMember(Order=5, EmitDefaultValue=false)]
        public IEnumerable<PersonDTO> Persons { get; set; }

        [DataMember(Order=6, EmitDefaultValue=false)]
        public IEnumerable<PlayerDTO> Players { get; set; }

        [DataMember(Order=7, EmitDefaultValue=false)]
        public IEnumerable<StaffDTO> Staffs { get; set; }

        /// <summary>
        /// Orders 1 to 7 are dropped when null, but this member lacks EmitDefaultValue=false. A
        /// null PlayerLists is therefore still written, as a nil element.
        /// </summary>
        [DataMember(Order = 8)]
        public IEnumerable<PlayerListDTO> PlayerLists { get; set; }
    }
}
