using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.People
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Official")]
    public class OfficialDTO : DTOBase
    {
    }
}
