/*
 * One tracking frame for a match: its UTC time, the provider's frame number, the possessing team
 * and player, the tracking type, status and quality flags, and the positions of the tracked
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Common;

namespace Lanrilin.TELTARIA.DTO.Tracking
{
    [DataContract(Name = "TrackingData", Namespace = "http://www.mediadata.example/cdws/")]
    public class TrackingDataDTO : DTOBase
    {
        public TrackingDataDTO()
        {
        }

        [DataMember(EmitDefaultValue = false)]
        public String TrackingGUID { get; set; }

        /// <summary>
        /// With EmitDefaultValue false on an Int32, a value of 0 is left out of the output, so a
        /// reader finds no element instead of 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Int32 MatchID { get; set; }

        /// <summary>
        /// FrameTimeUTC and TrackingDataObjects lack EmitDefaultValue false, so they are always
        /// written, even when unset or null.
        /// </summary>
        [DataMember]
        public System.DateTime FrameTimeUTC { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Int32 ProviderFrameID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Nullable<Int32> PossessionTeamID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Nullable<Int32> PossessionPlayerID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Int32 TypeTrackingID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Lanrilin.TELTARIA.DTO.Config.TypeDTO TypeTracking { get; set; }

		/// <summary>
		/// StatusBW and QualityFlagBW are integers carried next to the Status and QualityFlags
		/// lists; a zero integer and a null list are both omitted, and nothing here keeps each pair
		/// consistent.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public Int32 StatusBW { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<EnumDTO> Status { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Int32 QualityFlagBW { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<TypeDTO> QualityFlags { get; set; }

        [DataMember]
        public IEnumerable<TrackingDataObjectDTO> TrackingDataObjects { get; set; }
    }
}
