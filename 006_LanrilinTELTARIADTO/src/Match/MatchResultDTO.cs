using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MatchResult")]
    public class MatchResultDTO : DTOBase
    {
    }
}
