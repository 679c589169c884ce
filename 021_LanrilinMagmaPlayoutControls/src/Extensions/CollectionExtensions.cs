/*
 * Null-tolerant helpers that test or count the items of a sequence against a predicate, treating a
 * null sequence or a null predicate as false or zero.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Controls.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Stops at the first item that fails, and an empty sequence gives true.
        /// </summary>
        public static bool AllOf<T>(this IEnumerable<T> collection, Func<T, bool> predicate)
        {
            if (collection == null || predicate == null) {
                return false;
            }

            foreach (var item in collection) {
                if (!predicate(item)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the whole sequence and calls the predicate once for each item.
        /// </summary>
        public static int CountIf<T>(this IEnumerable<T> collection, Func<T, bool> predicate)
        {
            var count = 0;

            if (collection == null || predicate == null) {
                return count;
            }

            foreach (var item in collection) {
                if (predicate(item)) {
                    count++;
                }
            }

            return count;
        }
    }
}
