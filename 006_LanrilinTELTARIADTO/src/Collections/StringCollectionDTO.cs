/*
 * Serializes a list of strings under a collection contract in which each element becomes an item
 * element. The second constructor copies the given sequence, and a null sequence throws as
 * List<string> does.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Collections
{
    [CollectionDataContract(Namespace = Constants.DTO_DEFAULT_NS, ItemName = "item")]
    public class StringCollectionDTO : List<string>
    {
        public StringCollectionDTO()
            : base()
        {
        }

        public StringCollectionDTO(IEnumerable<string> collection)
            : base(collection)
        {
        }
    }
}
