/*
 * Position and details of one tracked object in a frame: X and Y are always sent, and Z, distance,
 * team, quality and object type are optional, with status and three rule-type sets each given as
 * an integer plus a list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Common;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.Tracking
{
    [DataContract(Name = "TrackingDataObject", Namespace = "http://www.mediadata.example/cdws/")]
    public class TrackingDataObjectDTO : DTOBase
    {
        public TrackingDataObjectDTO()
        {
        }

        [DataMember]
        public Int32 ObjectID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public String Bib { get; set; }

        /// <summary>
        /// X and Y are always written, so a coordinate of 0 appears explicitly in the output.
        /// </summary>
        [DataMember]
        public Int32 X { get; set; }

        [DataMember]
        public Int32 Y { get; set; }

        /// <summary>
        /// Z is omitted when it is 0, so a zero height cannot be told apart from an absent one.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Int32 Z { get; set; }

        /// <summary>
        /// Likewise, a Distance of 0.0 is dropped from the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public Double Distance { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Int32 ProviderTrackingID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Nullable<Int32> TeamID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Int32 QualityTypeID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Lanrilin.TELTARIA.DTO.Config.TypeDTO QualityType { get; set; }

        /// <summary>
        /// ObjectTypeID is always written, while its expanded ObjectType is omitted when null.
        /// </summary>
        [DataMember]
        public Int32 ObjectTypeID { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Lanrilin.TELTARIA.DTO.Config.TypeDTO ObjectType { get; set; }

		/// <summary>
		/// Each BW integer below is paired with a list: a zero integer or a null list is omitted
		/// independently, and the two are not kept in step here.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public Int32 StatusBW { get; set; }

		/// <summary>
		/// This Status list holds StatusTypeDTO, whereas TrackingDataDTO.Status holds EnumDTO.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.StatusTypeDTO> Status { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Int32 SamplingRuleTypeBW { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.TypeDTO> SamplingRuleTypes { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Int32 SampleQualityFlagReliabilityRuleTypeBW { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.TypeDTO> SampleQualityFlagReliabilityRuleTypes { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Int32 FrameQualityFlagReliabilityRuleTypeBW { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.TypeDTO> FrameQualityFlagReliabilityRuleTypes { get; set; }        
    }
}
