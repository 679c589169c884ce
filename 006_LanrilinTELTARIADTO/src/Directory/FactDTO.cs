using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Directory
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Fact")]
    public class FactDTO : DTOBase
    {
    }
}
