/*
 * Splits a list into at most part consecutive chunks of equal size, the last possibly shorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class LinqExtensions
    {
        public static IEnumerable<IEnumerable<T>> Split<T>(this List<T> list, int part)
        {
            int index = 0;
            // The chunk size is the count divided by part, rounded up: 10 items with part 3 give
            // size 4 and chunks of 4, 4 and 2.
            int subsetitemCount = (int)Math.Ceiling(list.Count / (double)part);
            return
                from l in list.GroupBy(_ => index++ / subsetitemCount)
                select l.ToList();
        }
    }
}
