/*
 * Top-level tracking payload: lookup lists of types, status types and enums, followed by the
 * per-frame tracking data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Common;
using Lanrilin.TELTARIA.DTO.Config;

namespace Lanrilin.TELTARIA.DTO.Tracking
{
	[DataContract(Name = "Tracking", Namespace = "http://www.mediadata.example/cdws/")]
	public class TrackingDTO : DTOBase
	{
		public TrackingDTO()
        {
        }

		/// <summary>
		/// Order values fix the element sequence as Types, Status, Enums, then TrackingsData, and
		/// EmitDefaultValue false drops any list that is null.
		/// </summary>
		[DataMember(EmitDefaultValue = false, Order = 1)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.TypeDTO> Types { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 2)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Config.StatusTypeDTO> Status { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 3)]
		public IEnumerable<Lanrilin.TELTARIA.DTO.Common.EnumDTO> Enums { get; set; }

		[DataMember(EmitDefaultValue = false, Order = 4)]
		public IEnumerable<TrackingDataDTO> TrackingsData { get; set; }
    }
}
