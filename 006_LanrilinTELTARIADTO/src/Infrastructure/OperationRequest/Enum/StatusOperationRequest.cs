/*
 * Lifecycle states of an operation request, exposed as a data contract enum. Only members marked
 * EnumMember can be serialized, and they are sent by name, so renaming one changes the wire value.
 */
namespace Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest.Enum
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "StatusOperationRequest")]
    public enum StatusOperationRequest
    {
        [EnumMember]
        New = 1, 
        [EnumMember]
        Processing = 2,
        [EnumMember]
        Processed = 3,
        [EnumMember]
        Pending = 4,
        [EnumMember]
        Discarded = 5,
        [EnumMember]
        Error = 6,
    }
}
