/*
 * Wraps a list of PictureDTO items under the contract name PictureData. The list has no
 * EmitDefaultValue setting, so a null list is still written.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "PictureData")]
    public class PictureDataDTO : DTOBase
    {
        public PictureDataDTO()
        {
        }

        [DataMember]
        public IEnumerable<PictureDTO> Pictures { get; set; }
    }
}
