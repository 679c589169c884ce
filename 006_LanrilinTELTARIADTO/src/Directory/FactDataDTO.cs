/*
 * The root of a serialized fact tree. Seasons holds SeasonFactDTO items, each season holds
 * competitions, and each competition holds its facts. Seasons is left out when null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "FactData")]
    public class FactDataDTO : DTOBase
    {
        public FactDataDTO()
        {
        }

        [DataMember(Order = 1, EmitDefaultValue = false)]
        public IEnumerable<SeasonFactDTO> Seasons { get; set; }
    }
}
