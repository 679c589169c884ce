/*
 * Requests tracking data from StartDateTime over a duration of type
 * TrackingDataSecondsDurationType; both members are always serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Tracking
{
    [DataContract(Name = "TrackingDataRequest", Namespace = "http://www.mediadata.example/cdws/")]
    public class TrackingDataRequestDTO : DTOBase
    {
        public TrackingDataRequestDTO()
        {
        }

        [DataMember]
        public System.DateTime StartDateTime { get; set; }

        [DataMember]
        public TrackingDataSecondsDurationType SecondsDuration { get; set; }
    }
}
