/*
 * Provides filter, sort and paging steps for query results. One set of overloads serves IKeyable
 * items read through a KeyDefinition; the other serves Storable items indexed by field directly.
 * Callers chain Query, Sort and Limit, and each step is a lazy LINQ operator, so predicates and
 * key values are evaluated only when the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Storage;

namespace Lanrilin.Framework.ISC.Data.Collections.Structure
{
    public static class EnumerableQueryExtentions
    {
        /// <summary>
        /// An item passes only if every predicate holds, so the predicates are combined with AND
        /// and an empty list accepts everything; the first failing predicate ends the check.
        /// </summary>
        private static bool QueryCheckItem(List<CollectionQuery.Predicate> predicates, KeyValues values)
        {
            // apply predicates
            for (int jidx = 0, jmax = predicates.Count; jidx < jmax; jidx++)
            {
                var p = predicates[jidx];
                if (!TypeHelper.CheckComparison(values[p.Field], (TypeHelper.Operator)p.Operator, p.Value))
                    return false;
            }

            return true;
        }

        public static IEnumerable<T> Query<T>(this IEnumerable<T> items, KeyDefinition key, List<CollectionQuery.Predicate> predicates) where T : IKeyable
        {
            // GetKeyValues runs again for each item every time the result is enumerated.
            return items.Where(item => QueryCheckItem(predicates, item.GetKeyValues(key)));
        }
        /// <summary>
        /// The first order becomes the primary sort and each later one a tie-breaker through
        /// ThenBy; for example, orders [A ascending, B descending] sort by A, then by B descending
        /// among equal A values. Null or empty orders return the sequence unchanged.
        /// </summary>
        public static IEnumerable<T> Sort<T>(this IEnumerable<T> items, KeyDefinition key, CollectionQuery.ResultOrder[] orders) where T : IKeyable
        {
            if (orders == null || orders.Length == 0)
                return items;
            else
            {
                IOrderedEnumerable<T> results = null;
                for (int jidx = 0, jmax = orders.Length; jidx < jmax; jidx++)
                {
                    var o = orders[jidx];
                    // o is declared inside the loop, so each lambda keeps its own order even
                    // though the sorting runs later.
                    if (o.Order == Data.Types.FieldOrder.Ascending)
                        results = jidx == 0 ? items.OrderBy(item => item.GetKeyValues(key)[o.Field]) : results.ThenBy(item => item.GetKeyValues(key)[o.Field]);
                    else
                        results = jidx == 0 ? items.OrderByDescending(item => item.GetKeyValues(key)[o.Field]) : results.ThenByDescending(item => item.GetKeyValues(key)[o.Field]);
                }
                return results;
            }
        }

        /// <summary>
        /// First and Last are inclusive positions: First=10 and Last=19 skip 10 items and take
        /// 19+1-10=10.
        /// </summary>
        public static IEnumerable<T> Limit<T>(this IEnumerable<T> items, CollectionQuery.ResultLimit limit) where T : IKeyable
        {
            if (limit == null)
                return items;
            else
                return items.Skip((int)limit.First).Take((int)(limit.Last + 1 - limit.First));
        }

        /// <summary>
        /// Same AND rule as the KeyValues overload, with fields read directly from the Storable.
        /// </summary>
        private static bool QueryCheckItem(CollectionQuery.Predicate[] predicates, Storable item)
        {
            // apply predicates
            for (int jidx = 0, jmax = predicates.Length; jidx < jmax; jidx++)
            {
                var p = predicates[jidx];
                if (!TypeHelper.CheckComparison(item[p.Field], (TypeHelper.Operator)p.Operator, p.Value))
                    return false;
            }

            return true;
        }
        public static IEnumerable<Storable> Limit(this IEnumerable<Storable> items, CollectionQuery.ResultLimit limit)
        {
            if (limit == null)
                return items;
            else
                return items.Skip((int)limit.First).Take((int)(limit.Last + 1 - limit.First));
        }
        public static IEnumerable<Storable> Query(this IEnumerable<Storable> items, CollectionQuery.Predicate[] predicates)
        {
            return items.Where(item => QueryCheckItem(predicates, item));
        }
        /// <summary>
        /// Chains orders in the same way as the IKeyable Sort, with sort keys read from the item's
        /// own fields.
        /// </summary>
        public static IEnumerable<Storable> Sort(this IEnumerable<Storable> items, CollectionQuery.ResultOrder[] orders)
        {
            if (orders == null || orders.Length == 0)
                return items;
            else
            {
                IOrderedEnumerable<Storable> results = null;
                for (int jidx = 0, jmax = orders.Length; jidx < jmax; jidx++)
                {
                    var o = orders[jidx];
                    if (o.Order == Data.Types.FieldOrder.Ascending)
                        results = jidx == 0 ? items.OrderBy(item => item[o.Field]) : results.ThenBy(item => item[o.Field]);
                    else
                        results = jidx == 0 ? items.OrderByDescending(item => item[o.Field]) : results.ThenByDescending(item => item[o.Field]);
                }
                return results;
            }
        }
    }
}
