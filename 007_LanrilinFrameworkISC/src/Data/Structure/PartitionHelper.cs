/*
 * Treats partitions as dot-separated hierarchical names, where "*" stands for everything, and
 * offers containment tests and set operations on arrays of them. IsIncluded checks that one name
 * equals another or sits under it at a dot boundary. IsInvolved accepts containment in either
 * direction. Intersection, GetInvolved and Minus return null instead of an empty array. Reduce
 * drops every entry that a broader entry covers, and Union and AreEquivalent build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public static class PartitionHelper
    {
        public static bool IsIncluded(string included, string including)
        {
            if (string.IsNullOrEmpty(including) || string.IsNullOrEmpty(included)) return false;
            if (including == "*" || included == "*") return true;
            // The dot boundary matters: "ab.c" is included in "ab" but "abc" is not. "*" on either
            // side matches, and a null or empty name never does.
            return included.StartsWith(including + ".") || included == including;
        }

        public static bool IsInvolved(string included, string including)
        {
            if (string.IsNullOrEmpty(including) || string.IsNullOrEmpty(included)) return false;
            if (including == "*" || included == "*") return true;

            // Example: "a" and "a.b" are involved in either argument order, while "a.b" and "a.c"
            // are not.
            return included.StartsWith(including + ".") ||
                   including.StartsWith(included + ".") ||
                   included == including;
        }

        public static string GetMostSpecific(string first, string second)
        {
            // Returns the narrower of two related names, so ("a.b","a") and ("a","a.b") both give
            // "a.b", and unrelated names give null. The check on "*" lets ("*","a") fall through
            // and return "a".
            if (IsIncluded(first, second) && first != "*") return first;
            if (IsIncluded(second, first)) return second;
            return null;
        }

        // restituisce la partizione globale che comprende la partizione parametrica
        public static string GetIncluding(string partition, string[] partitions)
        {
            if (partition == null || partitions == null) return null;
            // The first match in array order wins, and a "*" in the array matches any partition.
            return partitions.FirstOrDefault(p => IsIncluded(partition, p));
        }

        // restituisce la partizione particolare compresa nella partizione parametrica
        public static string GetIncluded(string partition, string[] partitions)
        {
            if (partition == null || partitions == null) return null;
            // The first array entry that lies under the given partition wins, the mirror of
            // GetIncluding.
            return partitions.FirstOrDefault(p => IsIncluded(p, partition));
        }

        // restituisce le partizioni presenti coinvolte con quelle parametriche
        public static string[] GetInvolved(string partition, string[] partitions)
        {
            if (partition == null || partitions == null) return null;
            // A "*" request returns the input array itself, not a copy. No match gives null.
            if (partition == "*") return partitions;
            var involved = partitions.Where(p => IsInvolved(p, partition)).ToArray();
            return involved.Count() == 0 ? null : involved.ToArray();
        }

        #region Set opeartions

        public static string[] Intersection(this string[] first, string[] second)
        {
            if (first == null || second == null) return null;
            // Pairs every element of first with every element of second and keeps the narrower
            // name of each related pair. Example: ["a"] and ["a.b","c"] give ["a.b"].
            string[] result = first.SelectMany(f => second.Select(s => GetMostSpecific(f, s)).Except(new string[] { null })).ToArray();
            return result.Length == 0 ? null : result;
        }

        public static string[] Union(string[] first, string[] second)
        {
            if (first == null || second == null) return null;
            
            var u = new List<string>();
            u.AddRange(first);
            u.AddRange(second);

            return Reduce(u.ToArray());
        }

        public static string[] Reduce(string[] partitions)
        {
            if (partitions == null) return null;

            // "*" sorts first and shorter names come before longer ones, so GetIncluding finds the
            // broadest cover of each entry, and an entry is kept only when that cover is itself.
            // Example: ["a.b","c","a"] reduces to "c" and "a", and any list containing "*" reduces
            // to ["*"].
            var sorted = partitions.OrderBy(e => e == "*" ? 0 : 1).ThenBy(e => e.Length).Distinct().ToArray();
            var result = new List<string>();
            for (var i = 0; i < sorted.Length; i++)
            {
                if (sorted[i] == GetIncluding(sorted[i], sorted)) result.Add(sorted[i]);
            }

            return result.ToArray();
        }

        public static bool AreDisjointed(string[] first, string[] second)
        {
            var intersection = Intersection(first, second);
            // Null inputs count as disjoint, because Intersection returns null for them.
            return intersection == null || (intersection != null && intersection.Length == 0);
        }

        public static bool AreEquivalent(this string[] first, string[] second)
        {
            string[] firstR = Reduce(first), secondR = Reduce(second);
            // Compares the reduced forms in both directions, so ["a","a.b"] is equivalent to
            // ["a"].
            return firstR.Except(secondR).Count() == 0 && secondR.Except(firstR).Count() == 0;
        }

        public static string[] Minus(this string[] first, string[] second)
        {
            if (first == null || first.Length == 0) return null;
            if (second == null || second.Length == 0) return first;
            var results = new List<string>();

            foreach (var partition in first)
            {
                // Only exact name matches are removed: "a.b" stays when second holds "a".
                if (!second.Contains(partition)) results.Add(partition);
            }

            return results.Count == 0 ? null : results.ToArray();
        }

        #endregion Set opeartions
    }
}
