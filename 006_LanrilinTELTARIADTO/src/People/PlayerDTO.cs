using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.People
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Player")]
    public class PlayerDTO : DTOBase
    {
    }
}
