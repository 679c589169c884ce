/*
 * Carries marks and mark links together with the lookup lists used to describe them: attribute
 * types, mark types, config types and mark statuses.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Match.MarkLink;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{    
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS,Name="MarksData")]
    public class MarksDataDTO : DTOBase
    {
        /// <summary>
        /// Order values skip 2 and 6. The serializer sorts by Order, so the gaps do not matter. The
        /// four lookup lists are always written, even as nil, while Marks and MarkLinks are left
        /// out when null.
        /// </summary>
        [DataMember(Order = 1)]
        public IEnumerable<MarkAttributeTypeDTO> Attributes { get; set; }
        [DataMember(Order = 3)]
        public IEnumerable<MarkTypeDTO> Types { get; set; }
        [DataMember(Order = 4)]
        public IEnumerable<TypeDTO> ConfigTypes { get; set; }
        [DataMember(Order = 5)]
        public IEnumerable<MarkStatusTypeDTO> Status { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 7)]
        public IEnumerable<MarkDTO> Marks { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 8)]
        public IEnumerable<MarkLinkDTO> MarkLinks { get; set; }        
    }
    
}
