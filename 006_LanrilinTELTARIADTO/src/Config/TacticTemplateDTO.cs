/*
 * Describes a tactic template as a description plus its positions. Both are public fields, which
 * the data contract serializer handles the same way as properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "TacticTemplate")]
    public class TacticTemplateDTO : DTOBase
    {
        [DataMember]
        public string Description;
        [DataMember]
        public IEnumerable<TacticTemplatePosDTO> Positions;
    }
}
