using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.MarkLink
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MarkLink")]
    public class MarkLinkDTO : DTOBase
    {
    }
}
