/*
 * One season in the fact tree: a SeasonID and its CompetitionFactDTO items. Competitions is left
 * out when null, so a season with no competitions is sent as the ID alone.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Season")]
    public class SeasonFactDTO : DTOBase
    {
        public SeasonFactDTO()
        {
        }

        [DataMember]
        public int SeasonID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<CompetitionFactDTO> Competitions { get; set; }
    }
}
