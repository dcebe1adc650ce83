#nullable enable

namespace Common.Util
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// LINQ-like methods not included into the standard library.
    /// </summary>
    public static class LinqExtensions
    {

        /// <summary>
        /// Performs the specified action for each element in the <see cref="IDictionary{TKey,TValue}"/>
        /// </summary>
        public static void ForEach<TKey, TValue>(this IDictionary<TKey, TValue> enumerable, Action<TKey, TValue> action)
        {
            foreach (var kv in enumerable)
            {
                action(kv.Key, kv.Value);
            }
        }
        
        /// <summary>
        /// Checks if an item in a collection is unique according to a keySelector
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>
            (this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            // Keeps the first element seen for each key, in source order. Evaluation is lazy, so
            // the key set is built again on each enumeration.
            HashSet<TKey> seenKeys = new HashSet<TKey>();

            foreach (TSource element in source)
            {
                // Uses the key type's default equality comparer.
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
