// Stand-in for Microsoft.Owin.IReadableStringCollection / ReadableStringCollection (Katana): read-only multi-value lookups (query, form).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Owin
{
    /// <summary>Read-only access to named values that may occur more than once.</summary>
    public interface IReadableStringCollection : IEnumerable<KeyValuePair<string, string[]>>
    {
        /// <summary>The values of <paramref name="key"/> joined with commas, or null when absent.</summary>
        string this[string key] { get; }

        /// <summary>The values of <paramref name="key"/> joined with commas, or null when absent.</summary>
        string Get(string key);

        /// <summary>The values of <paramref name="key"/>, or null when absent.</summary>
        IList<string> GetValues(string key);
    }

    /// <summary>Read-only access to named values over a dictionary of value arrays.</summary>
    public class ReadableStringCollection : IReadableStringCollection
    {
        private readonly IDictionary<string, string[]> _store;

        /// <summary>Wraps <paramref name="store"/> (not copied).</summary>
        public ReadableStringCollection(IDictionary<string, string[]> store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public string this[string key]
        {
            get { return Get(key); }
        }

        public string Get(string key)
        {
            return _store.TryGetValue(key, out string[] values) && values != null ? string.Join(",", values) : null;
        }

        public IList<string> GetValues(string key)
        {
            return _store.TryGetValue(key, out string[] values) ? values : null;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return _store.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
