// Stand-in for Microsoft.Owin.IHeaderDictionary / HeaderDictionary (Katana): header helpers over the OWIN string[] header dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Owin
{
    /// <summary>HTTP headers: a dictionary of value arrays plus string helpers.</summary>
    public interface IHeaderDictionary : IReadableStringCollection, IDictionary<string, string[]>
    {
        /// <summary>Gets the values joined with commas (null when absent); sets a single value (null removes).</summary>
        new string this[string key] { get; set; }

        /// <summary>Adds a value after the existing ones.</summary>
        void Append(string key, string value);

        /// <summary>Adds values after the existing ones.</summary>
        void AppendValues(string key, params string[] values);

        /// <summary>Replaces the values with one value; null removes the header.</summary>
        void Set(string key, string value);

        /// <summary>Replaces the values; null or none removes the header.</summary>
        void SetValues(string key, params string[] values);
    }

    /// <summary>HTTP headers over a <c>IDictionary&lt;string, string[]&gt;</c> store (the store decides case sensitivity).</summary>
    public class HeaderDictionary : IHeaderDictionary
    {
        private readonly IDictionary<string, string[]> _store;

        /// <summary>Creates headers over a new case-insensitive store.</summary>
        public HeaderDictionary()
            : this(new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase))
        {
        }

        /// <summary>Wraps <paramref name="store"/> (not copied).</summary>
        public HeaderDictionary(IDictionary<string, string[]> store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public string this[string key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        string[] IDictionary<string, string[]>.this[string key]
        {
            get { return _store[key]; }
            set { _store[key] = value; }
        }

        public ICollection<string> Keys
        {
            get { return _store.Keys; }
        }

        public ICollection<string[]> Values
        {
            get { return _store.Values; }
        }

        public int Count
        {
            get { return _store.Count; }
        }

        public bool IsReadOnly
        {
            get { return _store.IsReadOnly; }
        }

        public string Get(string key)
        {
            return _store.TryGetValue(key, out string[] values) && values != null ? string.Join(",", values) : null;
        }

        public IList<string> GetValues(string key)
        {
            return _store.TryGetValue(key, out string[] values) ? values : null;
        }

        public void Append(string key, string value)
        {
            AppendValues(key, value);
        }

        public void AppendValues(string key, params string[] values)
        {
            if (values == null || values.Length == 0)
            {
                return;
            }
            _store[key] = _store.TryGetValue(key, out string[] existing) && existing != null ? existing.Concat(values).ToArray() : values;
        }

        public void Set(string key, string value)
        {
            if (value == null)
            {
                _store.Remove(key);
            }
            else
            {
                _store[key] = new[] { value };
            }
        }

        public void SetValues(string key, params string[] values)
        {
            if (values == null || values.Length == 0)
            {
                _store.Remove(key);
            }
            else
            {
                _store[key] = values;
            }
        }

        public void Add(string key, string[] value)
        {
            _store.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return _store.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return _store.Remove(key);
        }

        public bool TryGetValue(string key, out string[] value)
        {
            return _store.TryGetValue(key, out value);
        }

        public void Add(KeyValuePair<string, string[]> item)
        {
            _store.Add(item);
        }

        public void Clear()
        {
            _store.Clear();
        }

        public bool Contains(KeyValuePair<string, string[]> item)
        {
            return _store.Contains(item);
        }

        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex)
        {
            _store.CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, string[]> item)
        {
            return _store.Remove(item);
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
