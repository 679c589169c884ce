/*
 * Extension helpers that run actions over sequences, join or combine them, and guard against null
 * or empty inputs. The methods written with yield, among them SelectAndApply, DeferredApply,
 * ApplyAndCatch, DefaultIfEmpty, Do and ToOverlappingPairList, run nothing until the result is
 * enumerated and run again on each enumeration. Apply, ToString, SequenceEqual, ToHashSet and
 * ToLinkedList consume the source at once. Lift builds on Choose, and PrefixIf builds on ConcatIf.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on each element immediately; an exception from the action stops the loop
        /// and propagates.
        /// </summary>
        public static void Apply<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var elem in enumerable)
                action(elem);
        }

        public static void Apply<TState, T>(this IEnumerable<T> enumerable, TState state, Action<TState, T> action)
        {
            foreach (var elem in enumerable)
                action(state, elem);
        }

        /// <summary>
        /// Elements that pass the filter are handed to the action along with the shared projection
        /// object. With filterResultSequence true they are dropped from the output, so [1,2,3] with
        /// filter x&gt;1 yields only 1; with false all three are yielded.
        /// </summary>
        public static IEnumerable<T> SelectAndApply<T, TProjection>(this IEnumerable<T> sequence, TProjection projection, Func<T, bool> filter, Action<TProjection, T> action, bool filterResultSequence = true)
        {
            foreach (var elem in sequence)
            {
                var shouldApply = filter(elem);
                if (shouldApply)
                {
                    action(projection, elem);
                    if (!filterResultSequence)
                        yield return elem;
                }
                else
                    yield return elem;
            }
        }

        /// <summary>
        /// Works like the overload above, except each action returns the next projection value.
        /// That value is fed to the next matching element's call and stays inside the iterator.
        /// </summary>
        public static IEnumerable<T> SelectAndApply<T, TProjection>(this IEnumerable<T> sequence, TProjection projection, Func<T, bool> filter, Func<TProjection, T, TProjection> action, bool filterResultSequence = true)
        {
            foreach (var elem in sequence)
            {
                var shouldApply = filter(elem);
                if (shouldApply)
                {
                    projection = action(projection, elem);
                    if (!filterResultSequence)
                        yield return elem;
                }
                else
                    yield return elem;
            }
        }

        public static IEnumerable<T> DeferredApply<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var elem in enumerable)
            {
                action(elem);
                yield return elem;
            }
        }

        /// <summary>
        /// Exceptions are caught, not thrown, and yielded one per failing element. With stopOnFirst
        /// the sequence ends right after the first one, and later elements are not processed.
        /// </summary>
        public static IEnumerable<Exception> ApplyAndCatch<T>(this IEnumerable<T> enumerable, Action<T> action, bool stopOnFirst = false)
        {
            foreach (var elem in enumerable)
            {
                Exception e = null;
                try
                {
                    action(elem);
                }
                catch (Exception exc)
                {
                    e = exc;
                }

                if (e != null)
                {
                    yield return e;
                    if (stopOnFirst)
                        yield break;
                }
            }
        }

        /// <summary>
        /// A null or empty source returns defaultString. Otherwise the elements are joined with the
        /// separator, e.g. [1,2,3] with ", " gives "1, 2, 3".
        /// </summary>
        public static string ToString<T>(this IEnumerable<T> enumerable, string separator, string defaultString)
        {
            if (enumerable != null)
            {
                var array = enumerable.ToArray();
                if (array.Length > 0)
                    return string.Join(separator, array);
            }

            return defaultString;
        }

        public static string ToString<T>(this IEnumerable<T> enumerable, string separator)
        {
            return ToString(enumerable, separator, String.Empty);
        }

        ///"Lifts" the list to an IEnumerable.
        ///If the input is not null, then it returns the input itself.
        ///Otherwise, it returns an empty sequence instead.
        ///It could be useful if you need to prevent Linq to fail because of null arguments.
        public static IEnumerable<T> Lift<T>(this IEnumerable<T> enumerable)
        {
            // The predicate ignores its argument and tests the captured variable, so a null source
            // returns an empty sequence and any other source comes back unchanged. Calling this on
            // null works because it is an extension method.
            return enumerable.Choose<IEnumerable<T>, IEnumerable<T>>(_ => enumerable == null, Enumerable.Empty<T>());
        }

        ///This function is used in LINQ queries, within chaining calls in order to fork (choose) between different Linq contexts.
        public static TResultEnumerable Choose<TEnumerable, TResultEnumerable>(this TEnumerable enumerable, Func<TEnumerable, bool> predicate, TResultEnumerable defaultSequence) where TEnumerable : System.Collections.IEnumerable, TResultEnumerable
        {
            if (predicate(enumerable))
                return defaultSequence;

            // The cast always succeeds because the constraint makes TEnumerable derive from
            // TResultEnumerable.
            return (TResultEnumerable)enumerable;
        }

        public static IEnumerable<T> Concat<T>(this IEnumerable<T> enumerable, params T[] elems)
        {
            return Enumerable.Concat(enumerable, elems);
        }

        public static IEnumerable<T> ConcatIf<T>(this IEnumerable<T> enumerable, Func<IEnumerable<T>, bool> condition, params T[] elems)
        {
            return condition(enumerable) ? enumerable.Concat(elems) : enumerable;
        }

        public static IEnumerable<T> ConcatIf<T>(this IEnumerable<T> enumerable, bool condition, params T[] elems)
        {
            return condition ? enumerable.Concat(elems) : enumerable;
        }

        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> enumerable, Func<T, TKey> keyBuilder)
        {
            // GroupBy reads the whole source first. Then one element per key is taken, the first
            // seen, with keys in order of first appearance.
            return enumerable.GroupBy(keyBuilder).SelectMany(k => k.Take(1));
        }

        ///Version of ConcatIf which allows to specify a lazily evaluated single element to be concatenated
        public static IEnumerable<T> ConcatIf<T>(this IEnumerable<T> enumerable, bool condition, Func<T> element)
        {
            // The element factory is called only when the condition is true.
            return condition ? enumerable.Concat(element()) : enumerable;
        }

        public static IEnumerable<T> DefaultIfEmpty<T>(this IEnumerable<T> enumerable, Func<IEnumerable<T>> defaultsFactory)
        {
            // The counter is checked only after the source is exhausted, so defaultsFactory runs
            // only when the source yielded nothing.
            var count = 0;
            foreach (var value in enumerable)
            {
                yield return value;
                count++;
            }

            if (count == 0)
            {
                foreach (var defaultValue in defaultsFactory())
                {
                    yield return defaultValue;
                }
            }
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> enumerable)
        {
            return new HashSet<T>(enumerable);
        }

        public static bool SequenceEqual<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> compare)
        {
            // Both sequences are copied into lists so their counts can be compared first;
            // differing lengths return false without calling compare.
            var firstList = first.ToList();
            var secondList = second.ToList();
            if (firstList.Count != secondList.Count)
                return false;

            for (var i = 0; i < firstList.Count; i++)
            {
                if (!compare(firstList[i], secondList[i]))
                    return false;
            }

            return true;
        }

        public static IEnumerable<T> Do<T>(this IEnumerable<T> enumerable, Action<T> action, bool hideExceptions = false)
        {
            foreach (var elem in enumerable)
            {
                try
                {
                    action(elem);
                }
                catch (Exception)
                {
                    // With hideExceptions the failing element is still yielded, as if the action
                    // had succeeded.
                    if (!hideExceptions)
                        throw;
                }

                yield return elem;
            }
        }

        public static IEnumerable<TRes> ToOverlappingPairList<T, TRes>(this IEnumerable<T> enumerable, Func<T, T, TRes> packer) where T : class
        {
            using (var iter = enumerable.GetEnumerator())
            {
                // Fewer than two elements give an empty result; [a,b,c] gives packer(a,b) and then
                // packer(b,c).
                if (!iter.MoveNext())
                    yield break;

                var prev = iter.Current;

                while (iter.MoveNext())
                {
                    yield return packer(prev, iter.Current);
                    prev = iter.Current;
                }
            }
        }

        public static IEnumerable<T> TakeIf<T>(this IEnumerable<T> source, bool condition)
        {
            // A null source gives an empty sequence instead of a null reference.
            if (source == null || !condition)
            {
                return Enumerable.Empty<T>();
            }
            else
            {
                return source;
            }
        }

        public static LinkedList<T> ToLinkedList<T>(this IEnumerable<T> source)
        {
            return new LinkedList<T>(source);
        }

        public static IEnumerable<T> Flatten<T>(this IEnumerable<IEnumerable<T>> source)
        {
            return source.SelectMany(item => item);
        }

        public static IEnumerable<T> PrefixIf<T>(this IEnumerable<T> enumerable, bool condition, params T[] elements)
        {
            // Reversing, appending and reversing again puts the elements before the source in
            // reverse order: [1,2] with elements 8,9 gives [9,8,1,2]. Reverse also buffers the
            // whole source.
            return enumerable.Reverse().ConcatIf(condition, elements).Reverse();
        }


    }
}
