/*
 * Serializes a list of integers under a collection contract in which each element becomes an item
 * element. The second constructor copies the given sequence into the new list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Collections
{
    [CollectionDataContract(Namespace = Constants.DTO_DEFAULT_NS, ItemName = "item")]
    public class IntCollectionDTO : List<int>
    {
        public IntCollectionDTO()
            : base()
        {
        }

        public IntCollectionDTO(IEnumerable<int> collection)
            : base(collection)
        {
        }
    }
}
