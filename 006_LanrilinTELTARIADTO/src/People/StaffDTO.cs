using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.People
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Staff")]
    public class StaffDTO : DTOBase
    {
    }
}
