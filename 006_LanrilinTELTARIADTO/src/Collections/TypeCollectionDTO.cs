/*
 * Serializes a list of TypeDTO objects under a collection contract in which each object becomes an
 * item element. The second constructor copies the references from the given sequence into the new
 * list.
 */
using Lanrilin.TELTARIA.DTO.Config;
using Lanrilin.TELTARIA.DTO.Match.Enum;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Collections
{
    [CollectionDataContract(Namespace = Constants.DTO_DEFAULT_NS, ItemName = "item")]
    public class TypeCollectionDTO : List<TypeDTO>
    {
        public TypeCollectionDTO()
            : base()
        {
        }

        public TypeCollectionDTO(IEnumerable<TypeDTO> collection)
            : base(collection)
        {
        }
    }
}
