// Stand-in for the header dictionaries of Katana's HttpListener server: OWIN string[] headers as a live view of ASP.NET Core headers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Primitives;
using AspNetCoreHeaderDictionary = Microsoft.AspNetCore.Http.IHeaderDictionary;

namespace Microsoft.Owin.Hosting
{
    /// <summary>A live, case-insensitive <c>IDictionary&lt;string, string[]&gt;</c> view of ASP.NET Core request or response headers.</summary>
    internal sealed class AspNetCoreHeaders : IDictionary<string, string[]>
    {
        private readonly AspNetCoreHeaderDictionary _headers;

        public AspNetCoreHeaders(AspNetCoreHeaderDictionary headers)
        {
            _headers = headers;
        }

        public string[] this[string key]
        {
            get { return TryGetValue(key, out string[] value) ? value : throw new KeyNotFoundException("No header " + key + "."); }
            set { _headers[key] = new StringValues(value); }
        }

        public ICollection<string> Keys
        {
            get { return _headers.Keys; }
        }

        public ICollection<string[]> Values
        {
            get { return _headers.Values.Select(v => v.ToArray()).ToList(); }
        }

        public int Count
        {
            get { return _headers.Count; }
        }

        public bool IsReadOnly
        {
            get { return _headers.IsReadOnly; }
        }

        public void Add(string key, string[] value)
        {
            if (_headers.ContainsKey(key))
            {
                throw new ArgumentException("The header " + key + " is already present.", nameof(key));
            }
            _headers[key] = new StringValues(value);
        }

        public void Add(KeyValuePair<string, string[]> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _headers.Clear();
        }

        public bool Contains(KeyValuePair<string, string[]> item)
        {
            return TryGetValue(item.Key, out string[] value) && value.SequenceEqual(item.Value ?? Array.Empty<string>());
        }

        public bool ContainsKey(string key)
        {
            return _headers.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex)
        {
            foreach (KeyValuePair<string, string[]> item in this)
            {
                array[arrayIndex++] = item;
            }
        }

        public bool Remove(string key)
        {
            return _headers.Remove(key);
        }

        public bool Remove(KeyValuePair<string, string[]> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public bool TryGetValue(string key, out string[] value)
        {
            if (_headers.TryGetValue(key, out StringValues values))
            {
                value = values.ToArray();
                return true;
            }
            value = null;
            return false;
        }

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return _headers.Select(h => new KeyValuePair<string, string[]>(h.Key, h.Value.ToArray())).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
