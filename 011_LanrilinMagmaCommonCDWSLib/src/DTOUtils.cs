/*
 * Rebuilds an object of type T from an XML node using the data contract serializer.
 */
using System.Xml.Linq;
using System.Runtime.Serialization;

namespace Lanrilin.Magma.Common.CDWSLib
{
    public class DTOUtils
    {
        public static T Deserialize<T>(XNode node)
        {

            DataContractSerializer d3s = new DataContractSerializer(typeof(T));

            // The node must hold XML in the data contract form expected for T, or ReadObject
            // throws.
            return (T)d3s.ReadObject(node.CreateReader());
        }

    }
}
