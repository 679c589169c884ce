/*
 * Carries the ball-touch part of a mark query: a filter on ball status and a filter on passing
 * status, each optional.
 */
using Lanrilin.TELTARIA.DTO.Common;
using Lanrilin.TELTARIA.DTO.Match.Enum;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark.BallTouch
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "BallTouchFilterInfo")]
    public class BallTouchFilterInfoDTO : DTOBase
    {
        /// <summary>
        /// Each filter here holds a set of StatusBall values as its Value, whereas PassingStatus
        /// filters hold one value each.
        /// </summary>
        [DataMember]
        public CompositeFilterValueInfoDTO<IEnumerable<StatusBall>> StatusBall { get; set; }

        [DataMember]
        public CompositeFilterValueInfoDTO<BallTouchPassingStatus> PassingStatus { get; set; }

        /// <summary>
        /// A null member prints as "null"; otherwise the member's own ToString output is used, for
        /// example "StatusBall=null - PassingStatus=Filters=...".
        /// </summary>
        public override string ToString()
        {
            return String.Format("StatusBall={0} - PassingStatus={1}",
                this.StatusBall != null ? this.StatusBall.ToString() : "null",
                this.PassingStatus != null ? this.PassingStatus.ToString() : "null");
        }
    }
}
