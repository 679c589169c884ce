/*
 * Kinds of operation request: officializing, unofficializing or editing a mark, adding a
 * substitution or injury time, and setting attendance. Each member is an EnumMember sent by name,
 * so the names are part of the contract.
 */
namespace Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest.Enum
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Use positive numbers
    /// </summary>
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "TypeOperationRequest")]
    public enum TypeOperationRequest
    {
        [EnumMember]
        OfficializeMark = 1,
        [EnumMember]
        UnofficializeMark = 2,
        [EnumMember]
        EditMark = 3,
        [EnumMember]
        AddSubstitution = 4,
        [EnumMember]
        AddInjuryTime = 5,
        [EnumMember]
        SetAttendance = 6
    }
}
