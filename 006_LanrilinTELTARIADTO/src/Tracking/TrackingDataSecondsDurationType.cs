using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Tracking
{
    // warning: The values of enum must be multiple of 5, becuase before every third's ten seconds UID there is the AthleteDataType. 
    //          For example: now are 5, 10,15,30,45,60 and we could add 20 and 25, not 3 or 26
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "TrackingDataSecondsDurationType")]
    public enum TrackingDataSecondsDurationType
    {
        /// <summary>
        /// Only members marked EnumMember are serialized; a new value needs this attribute and, per
        /// the rule above, must be a multiple of 5.
        /// </summary>
        [EnumMember]
        Five = 5,

        [EnumMember]
        Ten = 10,

        [EnumMember]
        Fifteen = 15,

        [EnumMember]
        Thirty = 30,

        [EnumMember]
        Forty_Five = 45,

        [EnumMember]
        Sixty = 60
    }
}
