using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MatchData")]
    public class MatchDataDTO : DTOBase
    {
    }
}
