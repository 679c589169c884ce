using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.GeoData
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Stadium")]
    public class StadiumDTO : DTOBase
    {
    }
}
