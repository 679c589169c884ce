using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "AdvancedQuery")]
    public class AdvancedQueryDTO : DTOBase
    {
    }
}
