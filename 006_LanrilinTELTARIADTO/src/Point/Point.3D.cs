/*
 * Extends Point2D with an integer Z. Through data contract inheritance it serializes X and Y from
 * the base class first, then Z.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Point
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Point3D", IsReference = false)]
    public class Point3D : Point2D
    {
        public Point3D()
        {
        }

        [DataMember]
        public int Z { get; set; }
    }
}
