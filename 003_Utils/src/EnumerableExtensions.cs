/*
 * Helpers over sequences: null-tolerant emptiness checks, set building and union that accept null,
 * list cloning, lazy de-duplication by key, and element-wise list comparison. IsNullOrEmpty and
 * ToHashSetDefaulted are also used by the encoding detector and by the dictionary comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Any() may pull one element, so a lazy sequence starts running. NotNullWhen(false) lets
        /// callers treat c as non-null after a false result.
        /// </summary>
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IEnumerable<T>? c)
        {
            if (c == null)
                return true;
            return !c.Any();
        }

        /// <summary>
        /// Returns true if the enumerable is empty
        /// </summary>
        public static bool IsEmpty<T>(this IEnumerable<T> c) => !c.Any();

        /// <summary>
        /// A null source gives null, not an empty set. Duplicates in the source collapse into one
        /// entry.
        /// </summary>
        public static HashSet<T>? ToHashSetDefaulted<T>(this IEnumerable<T>? source)
        {
            if (source != null)
                return new HashSet<T>(source);
            return null;
        }

        public static bool UnionWithCheckNull<T>(this HashSet<T> @this, IEnumerable<T>? items)
        {
            if (items.IsNullOrEmpty())
                return false;
            // The &= operator does not short-circuit, so every item is added. The result is false
            // if any item was already present: set {1} plus [1,2] gives {1,2} and false.
            bool result = true;
            foreach (var item in items)
                result &= @this.Add(item);
            return result;
        }

        /// <summary>
        /// Each element becomes whatever its Clone returns, cast back to T. The cast throws if
        /// Clone returns another type.
        /// </summary>
        public static List<T> Clone<T>(this IList<T> listToClone) where T : ICloneable =>
            listToClone.Select(item => (T) item.Clone()).ToList();


        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey>? comparer = null)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));

            // The iterator is kept separate so that null arguments throw at the call, not at the
            // first MoveNext.
            return DistinctByIterator(source, keySelector, comparer);
        }

        private static IEnumerable<TSource> DistinctByIterator<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey>? comparer)
        {
            // With a null comparer the set uses default equality. The first element seen for each
            // key is kept, in source order. Each enumeration starts with a fresh set.
            var knownKeys = new HashSet<TKey>(comparer);

            foreach (TSource element in source)
            {
                if (knownKeys.Add(keySelector(element)))
                    yield return element;
            }
        }

        /// <summary>
        /// Same as <see cref="Enumerable.SequenceEqual{TSource}(IEnumerable{TSource}, IEnumerable{TSource})"/> except that it avoids allocating memory by
        /// using IEquatable directly if possible
        /// </summary>
        public static bool ListsEqual<T>(List<T>? list1, List<T>? list2) where T : IEquatable<T>
        {
            // This also returns true when both lists are null.
            if (ReferenceEquals(list1, list2))
                return true;
            if (list1 == null || list2 == null || list1.Count != list2.Count)
                return false;
            for (int i = 0; i < list1.Count; i++)
            {
                // The IEquatable<T> constraint binds Equals(T), so value types are not boxed.
                if (!list1[i].Equals(list2[i]))
                    return false;
            }
            return true;
        }

        public static bool ListsEqual2<T>(this List<T>? list1, List<T>? list2) where T : System.Collections.IStructuralEquatable
        {
            if (ReferenceEquals(list1, list2))
                return true;
            if (list1 == null || list2 == null || list1.Count != list2.Count)
                return false;
            for (int i = 0; i < list1.Count; i++)
            {
                // The structural comparer compares contents: two lists each holding a new
                // int[]{1,2} are equal.
                if (!list1[i].Equals(list2[i], System.Collections.StructuralComparisons.StructuralEqualityComparer))
                    return false;
            }
            return true;
        }
    }
}
