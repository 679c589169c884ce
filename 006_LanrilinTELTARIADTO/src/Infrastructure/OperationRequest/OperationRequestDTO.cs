/*
 * Describes a queued operation on a match: IDs, type and status, who asked and when (UTC), and an
 * optional comment. ProcessStartTimeUTC, ProcessEndTimeUTC and ProcessDescription describe its
 * processing and stay null until set. The request body travels in Data, typed as the base DTOBase.
 * The two KnownType attributes let the data contract serializer accept MarkDTO and MatchResultDTO
 * instances in that field.
 */
using System;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest.Enum;

namespace Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "OperationRequest")]
    [KnownType(typeof(Match.Mark.MarkDTO))]
    [KnownType(typeof(Match.MatchResultDTO))]
    public class OperationRequestDTO : DTOBase
    {
        public OperationRequestDTO()
        {
        }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public int SeasonID { get; set; }

        [DataMember]
        public int MatchID { get; set; }

        [DataMember]
        public TypeOperationRequest Type { get; set; }

        [DataMember]
        public StatusOperationRequest Status { get; set; }

        /// <summary>
        /// Non-nullable, so an unset request time serializes as DateTime's minimum value rather
        /// than being absent.
        /// </summary>
        [DataMember]
        public DateTime RequestTimeUTC { get; set; }

        [DataMember]
        public string RequestFrom { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public DateTime? ProcessStartTimeUTC { get; set; }

        [DataMember]
        public DateTime? ProcessEndTimeUTC { get; set; }

        [DataMember]
        public string ProcessDescription { get; set; }

        /// <summary>
        /// The runtime type must be one the serializer knows, such as the two listed in the
        /// KnownType attributes, or serialization of this object fails.
        /// </summary>
        [DataMember]
        public DTOBase Data { get; set; }
    }
}
