/*
 * Compares two dictionaries by content and merges one dictionary into another without replacing
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    public static class DictionaryExtensions
    {
        public static bool Equals<Key, Value>(this IDictionary<Key, Value> a, IDictionary<Key, Value> b)
        {
            // The key sets are compared first, and && stops there on a mismatch, so b[p.Key] only
            // runs for keys b has.
            return a.Keys.ToHashSetDefaulted().SetEquals(b.Keys.ToHashSetDefaulted()) &&
                a.All(p => Object.Equals(p.Value, b[p.Key]));

        }

        public static void AddRange<T, S>(this Dictionary<T, S> source, Dictionary<T, S> collection)
        {
            if (source == null)
                throw new ArgumentNullException("Source is null");
            if (collection == null)
                throw new ArgumentNullException("Collection is null");
            foreach (var item in collection)
            {
                // Existing keys keep their value: merging {a:9} into {a:1} leaves a:1.
                if (!source.ContainsKey(item.Key))
                    source.Add(item.Key, item.Value);
            }
        }
    }
}
