/*
 * Describes a color pattern by ID and description, with two optional RGB integers and a picture
 * reference. The nullable colors are written as nil elements when they are unset.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "ColorPattern")]
    public class ColorPatternDTO : DTOBase
    {        
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public int? ColorRGB1 { get; set; }
        [DataMember]
        public int? ColorRGB2 { get; set; }
        [DataMember]
        public string PictureReference { get; set; }
    }
}
