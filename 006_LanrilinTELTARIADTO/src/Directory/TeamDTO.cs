using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Team")]
    public class TeamDTO : DTOBase
    {
    }
}
