/*
 * A season with an ID, a name and optional start and end dates. KnownType adds IntCollectionDTO to
 * the types the serializer accepts while handling a SeasonDTO.
 */
namespace Lanrilin.TELTARIA.DTO.Calendar
{
    using Collections;
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Season")]
    [KnownType(typeof(IntCollectionDTO))]
    [Serializable]
    public class SeasonDTO : DTOBase
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public DateTime? StartDate { get; set; }
        [DataMember]
        public DateTime? EndDate { get; set; }
    }
}
