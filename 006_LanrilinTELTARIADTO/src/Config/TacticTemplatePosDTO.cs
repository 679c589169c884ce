/*
 * Places one position of a tactic template at a 2D point, with an order number, a device type and
 * a position label type.
 */
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Point;

namespace Lanrilin.TELTARIA.DTO.Config
{   
    [DataContract(Namespace = Constants.DTO_DEFAULT_NS, Name = "TacticTemplatePos")]
    public class TacticTemplatePosDTO : DTOBase
    {
        /// <summary>
        /// NumOrder is a public field, not a property, and it is still serialized.
        /// </summary>
        [DataMember]
        public int NumOrder;
        [DataMember]
        public int TypeDeviceID { get; set; }
        /// <summary>
        /// TypeDevice and TypePosLabel are left out when null, while their IDs are always written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public TypeDTO TypeDevice { get; set; }
        [DataMember]
        public Point2D Position { get; set; }
        [DataMember]
        public int TypePosLabelID { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public TypeDTO TypePosLabel { get; set; }
    }
}
