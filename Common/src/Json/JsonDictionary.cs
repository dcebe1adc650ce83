/*
 * Gives typed read access to a string-keyed object map. Get converts a stored value with
 * Convert.ChangeType, and returns the caller's default only when the key is absent.
 */
using System;
using System.Collections.Generic;

namespace Common.Json
{
    public sealed class JsonDictionary
    {
        private readonly Dictionary<string, object> _dic;
        internal JsonDictionary(Dictionary<string, object> dic)
        {
            _dic = dic;
        }
        public T Get<T>(string key, T defaultVal = default(T))
        {
            object val;           
            // A key that is present but holds an unconvertible value throws rather than falling
            // back to the default.
            return !_dic.TryGetValue(key, out val) ? defaultVal : (T)Convert.ChangeType(val, typeof(T));
        }
        public bool ContainsKey(string key)
        {
            return _dic.ContainsKey(key);
        }
        public IEnumerable<string> Keys => _dic.Keys;
    }
}
