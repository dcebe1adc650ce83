// Stand-in for Microsoft.R9.Extensions.Collections.Frozen (R9): a read-only string-keyed dictionary with ordinal keys, over System.Collections.Frozen.
using System;
using System.Collections;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.R9.Extensions.Collections.Frozen
{
    /// <summary>A dictionary frozen at creation whose keys compare ordinally.</summary>
    public sealed class FrozenOrdinalStringDictionary<TValue> : IReadOnlyDictionary<string, TValue>
    {
        private readonly FrozenDictionary<string, TValue> _items;

        internal FrozenOrdinalStringDictionary(IEnumerable<KeyValuePair<string, TValue>> items)
        {
            _items = items.ToFrozenDictionary(StringComparer.Ordinal);
        }

        public TValue this[string key] => _items[key];

        public IEnumerable<string> Keys => _items.Keys;

        public IEnumerable<TValue> Values => _items.Values;

        public int Count => _items.Count;

        public bool ContainsKey(string key) => _items.ContainsKey(key);

        public bool TryGetValue(string key, [MaybeNullWhen(false)] out TValue value) => _items.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator() => ((IEnumerable<KeyValuePair<string, TValue>>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class FrozenDictionaryExtensions
    {
        /// <summary>Freezes the entries into an ordinal-key dictionary.</summary>
        public static FrozenOrdinalStringDictionary<TValue> ToFrozenDictionary<TValue>(this IEnumerable<KeyValuePair<string, TValue>> items)
        {
            return new FrozenOrdinalStringDictionary<TValue>(items);
        }
    }
}
