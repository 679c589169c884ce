/*
 * Serializes a list of SubjectType values under a collection contract in which each value becomes
 * an item element. The second constructor copies the values from the given sequence, and a null
 * sequence throws as List<T> does.
 */
using Lanrilin.TELTARIA.DTO.Match.Enum;
using Lanrilin.TELTARIA.DTO.Statistic.Enum;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanrilin.TELTARIA.DTO.Collections
{
    [CollectionDataContract(Namespace = Constants.DTO_DEFAULT_NS, ItemName = "item")]
    public class SubjectTypeCollectionDTO : List<SubjectType>
    {
        public SubjectTypeCollectionDTO()
            : base()
        {
        }

        public SubjectTypeCollectionDTO(IEnumerable<SubjectType> collection)
            : base(collection)
        {
        }
    }
}
