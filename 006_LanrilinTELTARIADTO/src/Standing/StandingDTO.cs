/*
 * Carries one standing for a context: the context and standing type as integer IDs, each
 * optionally paired with its expanded TypeDTO, an optional match set, and the list of team rows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.Standing
{
    [DataContract(Name = "Standing", Namespace = "http://www.mediadata.example/cdws/")]
    public class StandingDTO : DTOBase
    {
        public StandingDTO()
        {
        }

        [DataMember]
        public Int32 ContextID { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a null Context is left out of the output, while ContextID
        /// is always written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Lanrilin.TELTARIA.DTO.Config.TypeDTO Context { get; set; }

        [DataMember]
        public Int32 TypeID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Lanrilin.TELTARIA.DTO.Config.TypeDTO Type { get; set; }

        /// <summary>
        /// A null MatchSetID is still written, as an explicit nil element.
        /// </summary>
        [DataMember]
        public Nullable<Int32> MatchSetID { get; set; }

        /// <summary>
        /// A null Teams list is omitted entirely.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<StandingTeamDTO> Teams { get; set; }
    }
}
