/*
 * Set of configured values of T, used for membership tests such as the suppression list and the
 * registered log names. Values are stored as dictionary keys with default values, so duplicates
 * collapse to one key and equality follows T's Equals and GetHashCode.
 */
using System;
using System.Collections.Generic;
using NLog;

namespace AlarmsAgent.Core.Alarms.EventViewer
{
    public class GenericCollectionHandler<T>
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Dictionary<T, T> _dictionary;

        public GenericCollectionHandler()
        {
            _dictionary = new Dictionary<T, T>();
        }

        /// <summary>
        /// Adds to any existing entries instead of replacing them. Errors are logged and swallowed,
        /// so a null key throws inside InitDic but the items added before it are kept.
        /// </summary>
        public void Init(IEnumerable<T> configList)
        {
            try
            {
                InitDic(configList);
            }
            catch (Exception ex) { log.Error(ex, "error in Init"); }
        }

        public void Clean()
        {
            if (_dictionary != null) { _dictionary.Clear(); }
        }

        public bool Contains(T key)
        {
            T val;
            // A null key makes TryGetValue throw ArgumentNullException.
            return _dictionary.TryGetValue(key, out val);
        }

        public bool IsEmpty()
        {
            bool isEmpty = false;
            if (_dictionary.Count == 0)
            {
                isEmpty = true;
            }
            return isEmpty;
        }

        private void InitDic(IEnumerable<T> values)
        {
            if (values != null)
            {
                foreach (T key in values)
                {
                    _dictionary[key] = default(T);
                }
            }
        }
    }
}
