/*
 * Describes a request for marks. It holds a context type and IDs, flags for loading mark links and
 * ball touches, filters on tag, attribute, subjects, ball touch and an advanced query, a start and
 * end phase, and an optional record limit. ToString flattens all of this into one text line for
 * logging.
 */
using Lanrilin.TELTARIA.DTO.Common;
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Match.Enum;
using Lanrilin.TELTARIA.DTO.Match.Mark.BallTouch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Match.Mark
{

    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "MarkRequest")]
    public class MarkRequestDTO : DTOBase
    {
        [DataMember]
        public MarkRequestContextType ContextType { get; set; }
        /// <summary>
        /// A null array prints as "null" in ToString. The array is otherwise passed to Join with a
        /// comma separator.
        /// </summary>
        [DataMember]
        public int[] ContextIDs { get; set; }
        [DataMember]
        public Boolean LoadMarkLinks { get; set; }
        [DataMember]
        public Boolean LoadBallTouch { get; set; }
        
        [DataMember]
        public CompositeFilterValueInfoDTO<MarkTag> Tag { get; set; }
        [DataMember]
        public CompositeFilterValueInfoDTO<MarkAttribute> Attribute {get; set;}
        /// <summary>
        /// Each subject kind maps to its own filter. In ToString an entry whose filter is null
        /// prints as "null" without its key.
        /// </summary>
        [DataMember]
        public IDictionary<MarkSubject, MarkSubjectFilterInfoDTO> Subjects { get; set; }
        [DataMember]
        public PhaseRequestDTO RequestStart { get; set; }
        [DataMember]
        public PhaseRequestDTO RequestEnd { get; set; }
        [DataMember]
        public int? RecordLimit { get; set; }
        [DataMember]
        public BallTouchFilterInfoDTO BallTouch { get; set; }
        [DataMember]
        public CompositeFilterValueInfoDTO<AdvancedQueryDTO> AdvancedQuery { get; set; }

        /// <summary>
        /// The format string has twelve placeholders matched by position to twelve arguments.
        /// Adding a member means adding both a placeholder and an argument at the same index, or
        /// String.Format throws. AdvancedQuery appears in the output under the label
        /// MarkRequestFilterExtended.
        /// </summary>
        public override string ToString()
        {
            return String.Format("ContextType={0} - ContextIDs={1} - LoadMarkLinks={2} - LoadBallToch={3} - Tag={4} - Attribute={5} - Subjects={6} - RequestStart={7} - RequestEnd={8} - RecordLimit={9} - BallTouch={10} - MarkRequestFilterExtended={11}",
                this.ContextType.ToString(),
                this.ContextIDs != null ? Join<int>(",", this.ContextIDs) : "null",
                this.LoadMarkLinks,
                this.LoadBallTouch,
                this.Tag != null ? "( " + this.Tag.ToString() + " )" : "null",
                this.Attribute != null ? "( " + this.Attribute.ToString() + " )" : "null",
                this.Subjects != null ? "( " + DTOBase.Join<string>(";", this.Subjects.Select(kvp => kvp.Value != null ? String.Format("{0}={1}", kvp.Key, kvp.Value.ToString()) : "null")) + " )" : "null",
                this.RequestStart != null ? "( " + this.RequestStart.ToString() + " )" : "null",
                this.RequestEnd != null ? "( " + this.RequestEnd.ToString() + " )" : "null",
                this.RecordLimit.HasValue ? this.RecordLimit.ToString() : "null",
                this.BallTouch != null ? "( " + this.BallTouch.ToString() + " )" : "null",
                this.AdvancedQuery != null ? "( " + this.AdvancedQuery.ToString() + " )" : "null");
        }
    }
}
