/*
 * Pairs a list of TypeDTO entries with the tactic templates that are sent alongside them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "TacticTemplateData")]
    public class TacticTemplateDataDTO : DTOBase
    {
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public IEnumerable<TypeDTO> Types { get; set; }
        /// <summary>
        /// This member has no EmitDefaultValue setting, so it is written even when null. Its wire
        /// name is the property name as it stands, so renaming the property changes the contract.
        /// </summary>
        [DataMember(Order = 2)]
        public IEnumerable<TacticTemplateDTO> TacticTeamplates { get; set; }
    }
}
