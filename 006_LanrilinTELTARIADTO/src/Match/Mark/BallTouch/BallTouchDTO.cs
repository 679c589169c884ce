using Lanrilin.TELTARIA.DTO.Match.Enum;
using System;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark.BallTouch
{

    /// <summary>
    /// DataContract del Ball Touch 
    /// </summary>
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "BallTouch")]
    public class BallTouchDTO : DTOBase
    {
        /// <summary>
        /// GUID del tracking di riferimento
        /// </summary>
        [DataMember]
        public String TrackingGUID { get; set; }
        /// <summary>
        /// Stato della palla
        /// </summary>
        [DataMember]
        public int StatusBall { get; set; }

        /// <summary>
        /// PassingStatus del ballTouch
        /// </summary>
        [DataMember]
        public Int64 PassingStatus { get; set; }
    }
}
