/*
 * Helpers that change a dictionary in place: adding to a multi-value lookup, counting tallies, and
 * copying single entries from another dictionary.
 */
using System.Collections.Generic;

namespace Common.DataStructures
{
    public static class DictionaryExtensions
    {
        public static void AddToLookup<TKey, TValue, TEntryValue>(
            this IDictionary<TKey, TValue> lookup,
            TKey key,
            TEntryValue itemToAdd)
            where TValue : ICollection<TEntryValue>, new()    {
            // A missing key gets a new TValue holding only this item. For example, adding 1 and
            // then 2 under "a" gives ["a"] = {1, 2}.
            if (!lookup.TryGetValue(key, out var collection))
            {
                lookup[key] = new TValue { itemToAdd };
            }
            else
            {
                collection.Add(itemToAdd);
            }
        }

        public static TValue GetValueOrDefault<TKey,TValue>(this Dictionary<TKey, TValue>dict, TKey key, TValue defaultValue)
        {
            return dict.TryGetValue(key, out var result)
                ? result
                : defaultValue;
        }

        public static void IncrementTally<TKey>(this Dictionary<TKey, int> dict, TKey key, int incrementBy = 1)
        {
            // A missing key counts from 0. So a tally {x:2} raised by 3 becomes 5, and a new key y
            // raised by 3 becomes 3.
            dict[key] = dict.GetValueOrDefault(key, 0) + incrementBy;
        }

        public static bool CopyIfContainedInSource<TKey,TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> src, TKey key)
        {
            if (src.TryGetValue(key, out var value))
            {
                // An existing entry under key is overwritten. When src lacks the key, dict is left
                // unchanged and false is returned.
                dict[key] = value;
                return true;
            }

            return false;
        }
    }
}
