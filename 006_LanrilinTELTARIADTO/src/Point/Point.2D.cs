/*
 * A two-dimensional integer point. It does not derive from DTOBase, and IsReference=false means
 * each occurrence is written out in full rather than as a shared reference.
 */
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Point
{
    [DataContract(Namespace = "http://www.lanrilin.com/cdws/", Name = "Point2D", IsReference=false)]
    public class Point2D
    {
        public Point2D()
        {
        }

        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }
    }
}
