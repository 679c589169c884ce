/*
 * Describes one recorded match event, called a mark. It holds mark types and attributes, both as a
 * single number and as lists, a 3D position with an optional goal gate position, context, timing
 * within the phase, status, subjects, an optional ball touch and an optional rating. Nothing here
 * keeps the numeric and list forms in step, so the code that fills the DTO must set both.
 */
using Lanrilin.TELTARIA.DTO.Point;
using Lanrilin.TELTARIA.DTO.Config;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;
using Lanrilin.TELTARIA.DTO.Match.Enum;

using Lanrilin.TELTARIA.DTO.Match.Mark.BallTouch;
using Lanrilin.TELTARIA.DTO.Common;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "Mark")]
    public class MarkDTO : DTOBase
    {
        [DataMember]
        public String ID { get; set; }
        [DataMember]
        public Int64 TypeBW { get; set; }
        [DataMember]
        public IEnumerable<MarkTypeDTO> Types { get; set; }
        [DataMember]
        public Int64? AttributeBW { get; set; }
        [DataMember]
        public IEnumerable<MarkAttributeTypeDTO> Attributes { get; set; }
        [DataMember]
        public Point3D Position { get; set; }
        /// <summary>
        /// GoalGatePosition, Context, BallTouch and Rating are left out when null. Position and
        /// Status have no such setting, so they are always written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Point3D GoalGatePosition {get; set;}
        [DataMember]
        public int ContextID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public TypeDTO Context { get; set; }
        /// <summary>
        /// These DateTime members are not nullable. If they are never set, they serialize as
        /// DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime MarkTimeUTC { get; set; }
        [DataMember]
        public DateTime OfficialTimeUTC { get; set; }
        [DataMember]
        public Boolean IsOfficialTime { get; set; }
        /// <summary>
        /// PhaseTime is always present. The regular, injury and declared injury times are nullable
        /// and are written as nil when absent.
        /// </summary>
        [DataMember]
        public Int64 PhaseTime { get; set; }
        [DataMember]
        public Int64? PhaseTimeRegular { get; set; }
        [DataMember]
        public Int64? PhaseTimeInjury { get; set; }
        [DataMember]
        public Int64? PhaseInjuryTimeDeclared { get; set; }

        [DataMember]
        public String PhaseGUID { get; set; }
        [DataMember]
        public Int32 StatusID { get; set; }
        [DataMember]
        public MarkStatusTypeDTO Status { get; set; }
        [DataMember]
        public IEnumerable<MarkSubjectDTO> Subjects { get; set; }
        [DataMember(EmitDefaultValue=false)]
        public BallTouchDTO BallTouch { get; set; }
        [DataMember(EmitDefaultValue=false)]
        public Int32? Rating { get; set; }
    }
}
