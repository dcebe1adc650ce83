namespace Common.Json
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Common.Pooling;

    /// <summary>
    /// Dynamic JSON value that holds either named members (an object) or numbered items (an array).
    /// Reads convert stored values on demand, and nested JsonObjects are converted through the
    /// dynamic TryConvert path.
    /// </summary>
    public sealed class JsonObject : DynamicObject
    {
        private static readonly ThreadLocalStringBuilder _tlsb = new(2048, 8192);
        private readonly Dictionary<string, object?> _named = [];
        /// <summary>
        /// Logical length is one past the highest index ever set, so sparse sets such as only index
        /// 5 give a length of 6.
        /// </summary>
        private int _arrayLength; // array length (if this object has been constructed from an array)
        private readonly bool _isArray; // if this object has been constructed from an array or not

        /// <summary>
        /// Array items are kept apart from named members, so a parsed array can hold both, for
        /// example the "length" entry the parser adds.
        /// </summary>
        private readonly Dictionary<int, object?> _numbered = []; // numbered (array indexed) items

        internal JsonObject(bool isArray = false)
        {
            _isArray = isArray;
        }

        // getters

        public T? Get<T>(string key, T? defaultVal = default)
        {
            // A missing key returns the caller's default, but a key present with a null value
            // falls through to the checks below.
            if (!_named.TryGetValue(key, out object? val))
                return defaultVal;

            // A stored null yields default(T) for reference and non-primitive types rather than
            // defaultVal. For primitives it yields defaultVal, since null cannot become a
            // value type.
            if (val is null && !typeof(T).IsPrimitive)
            {
                return default;
            }

            if (val is null)
                return defaultVal;

            // DynamicCast is invoked by reflection because T is only known at run time here. The
            // (dynamic) cast routes through TryConvert on the nested object.
            if (val is JsonObject obj)
            {
                // try and convert it downwards
                return (T?)GetType()
                    .GetMethod("DynamicCast", BindingFlags.NonPublic | BindingFlags.Static)
                    ?.MakeGenericMethod(typeof(T))
                    .Invoke(null, new object[] { obj });
            }

            // Convert.ChangeType cannot produce a TimeSpan from a string, so the TimeSpan type
            // converter is used for text such as "00:05:00".
            if (val is string s && typeof(T) == typeof(TimeSpan))
                return (T?)TypeDescriptor.GetConverter(typeof(TimeSpan)).ConvertFromString(s);
            
            // Numbers parsed as long or double are narrowed here. For example a stored 300L read
            // as int gives 300, and an out-of-range value throws OverflowException.
            return (T?)Convert.ChangeType(val, typeof(T));
        }

        /// <summary>
        /// Generic shim used by reflection from the Type-based Get, since open generic methods
        /// cannot be called without MakeGenericMethod.
        /// </summary>
        private T? GetByKey<T>(string key, T? defaultVal = default) => Get(key, defaultVal);

        /// <summary>
        ///     Get value or default using type that is not known at compile time. This method avoids unnecessary conversion or
        ///     object creation.
        /// </summary>
        public object? Get(Type t, string key, object? defaultVal = null) => GetType().GetMethod("GetByKey", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.MakeGenericMethod(t)
            .Invoke(this, new[] { key, defaultVal });

        /// <summary>
        ///     Checks if the object was constructed from an array format i.e. ["first", 2, true, false, 3.14].
        /// </summary>
        public bool IsArray() => _isArray;

        /// <summary>
        ///     If this object was constructed from an array, this returns its size.
        /// </summary>
        public int ArrayLength => _arrayLength;

        /// <summary>
        ///     Get value with numeric index. This will only work if the object was constructed from an array format i.e.
        ///     ["first", 2, true, false, 3.14].
        /// </summary>
        public T? Get<T>(int index, T? defaultVal = default)
        {
            if (!_numbered.TryGetValue(index, out object? val))
                return defaultVal;

            // try and convert it downwards
            if (val is JsonObject obj)
            {
                return (T?)GetType()
                    .GetMethod("DynamicCast", BindingFlags.NonPublic | BindingFlags.Static)
                    ?.MakeGenericMethod(typeof(T))
                    .Invoke(null, new object[] { obj });
            }

            // As in the keyed getter, a stored null yields defaultVal for primitives and
            // default(T) otherwise.
            if (val is null)
                return typeof(T).IsPrimitive ? defaultVal : default;

            return (T?)Convert.ChangeType(val, typeof(T));
        }

        private T? GetByIndex<T>(int index, T? defaultVal = default) => Get(index, defaultVal);

        /// <summary>
        ///     Get value for type that is not known at compile time. This method avoids unnecessary conversion or object
        ///     creation.
        /// </summary>
        public object? Get(Type t, int index, object? defaultVal = null) => GetType().GetMethod("GetByIndex", BindingFlags.Instance | BindingFlags.NonPublic)
            ?.MakeGenericMethod(t)
            .Invoke(this, new object[] { index, defaultVal! });

        // setters

        public void Set(string key, object? val) => _named[key] = val;

        /// <summary>
        ///     Set value with numeric key.
        /// </summary>
        public void Set(int index, object? val)
        {
            // Setting an index past the current end extends the logical length. Gaps stay absent
            // from the dictionary.
            _numbered[index] = val;

            // update logical array length
            _arrayLength = Math.Max(index + 1, _arrayLength);
        }

        /// <summary>
        ///     Check if given key is present and valid or not.
        /// </summary>
        public bool ContainsKey(string key) => _named.ContainsKey(key);

        /// <summary>
        ///     Returns all keys present within the object.
        /// </summary>
        public IEnumerable<string> Keys => _named.Keys;

        #region Type lookup methods

        /// <summary>
        ///     Lookup the type of value associated with the given key.
        /// </summary>
        public Type? GetType(string key)
        {
            if (!_named.TryGetValue(key, out object? val))
                return null;

            // A present key with a null value reports object, which lets callers tell it apart
            // from a missing key, which gives null.
            return val is null ? typeof(object) : val.GetType();
        }

        /// <summary>
        ///     Lookup the type of value associated with numeric key.
        /// </summary>
        public Type? GetType(int index)
        {
            if (!_numbered.TryGetValue(index, out object? val))
                return null;

            // these are weak types for now
            return val is null ? typeof(object) : val.GetType();
        }

        #endregion

        #region DynamicObject methods

        /// <summary>
        /// Dynamic member reads return false for missing keys, so the runtime binder throws instead
        /// of returning null.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object? result) => _named.TryGetValue(binder.Name, out result);

        public override bool TrySetMember(SetMemberBinder binder, object? value)
        {
            _named[binder.Name] = value;
            return true;
        }

        /// <summary>
        /// Only the first index is used. Keys that are neither int nor string are ignored, but the
        /// method still reports success.
        /// </summary>
        public override bool TrySetIndex(SetIndexBinder binder, object?[] indexes, object? value)
        {
            switch (indexes[0])
            {
                case int n:
                    // list case
                    _arrayLength = Math.Max(n + 1, _arrayLength);
                    _numbered[n] = value;
                    break;
                case string s:
                    // dictionary
                    _named[s] = value;
                    break;
            }

            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object?[] indexes, out object? result)
        {
            switch (indexes[0])
            {
                case int n:
                    // list case
                    return _numbered.TryGetValue(n, out result);
                case string s:
                    // dictionary
                    return _named.TryGetValue(s, out result);
                default:
                    result = null;
                    return false;
            }
        }

        /// <summary>
        /// The dynamic cast calls back into TryConvert on the JsonObject, which allows recursive
        /// conversion into arrays, lists or POCOs.
        /// </summary>
        private static T? DynamicCast<T>(object obj) => (T?)(dynamic)obj;

        /// <summary>
        /// Any conversion failure is caught and reported as false, so the dynamic cast at the call
        /// site throws a binder exception instead of the inner error.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object? result)
        {
            try
            {
                if (binder.Type == typeof(JsonObject) || binder.Type == typeof(object))
                {
                    // return the object itself
                    result = this;
                }
                else if (binder.Type.IsArray)
                {
                    // object is an array, so convert into one
                    Type elemType = binder.Type.GetElementType()!;
                    // The array size comes from the logical length. An index inside that range
                    // that was never set makes _numbered[i] throw KeyNotFoundException, which
                    // fails the conversion.
                    var arrObject = Array.CreateInstance(elemType, _arrayLength);

                    for (var i = 0; i < _arrayLength; i++)
                    {
                        object? element = _numbered[i];

                        if (element == null)
                        {
                            arrObject.SetValue(null, i);
                        }
                        else if (element is JsonObject obj)
                        {
                            object? val = GetType()
                                .GetMethod("DynamicCast", BindingFlags.NonPublic | BindingFlags.Static)
                                ?.MakeGenericMethod(elemType)
                                .Invoke(null, new object[] { obj });

                            arrObject.SetValue(val, i);
                        }
                        else
                        {
                            arrObject.SetValue(Convert.ChangeType(element, elemType), i);
                        }
                    }

                    result = arrObject;
                }
                else if (binder.Type.IsGenericType && (binder.Type.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    // object is an array, so convert into one
                    Type elemType = binder.Type.GenericTypeArguments[0];
                    // Only List<T> itself is handled here. Other generic collections fall to the
                    // property-mapping branch below.
                    var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elemType))!;

                    for (var i = 0; i < _arrayLength; i++)
                    {
                        object? element = _numbered[i];

                        if (element == null)
                        {
                            list.Add(null);
                        }
                        else if (element is JsonObject obj)
                        {
                            object? val = GetType()
                                .GetMethod("DynamicCast", BindingFlags.NonPublic | BindingFlags.Static)
                                ?.MakeGenericMethod(elemType)
                                .Invoke(null, new object[] { obj });

                            list.Add(val);
                        }
                        else
                        {
                            list.Add(Convert.ChangeType(element, elemType));
                        }
                    }

                    result = list;
                }
                else
                {
                    // The target type needs a public parameterless constructor. Keys without a
                    // matching public property are skipped silently.
                    object? obj = Activator.CreateInstance(binder.Type);

                    foreach (string key in _named.Keys)
                    {
                        object? val = _named[key];

                        PropertyInfo? prop = binder.Type.GetProperty(key);
                        if (prop != null)
                        {
                            if (val == null)
                            {
                                prop.SetValue(obj, null);
                            }
                            else if (val is JsonObject nObj)
                            {
                                object? setVal = GetType()
                                    .GetMethod("DynamicCast", BindingFlags.NonPublic | BindingFlags.Static)
                                    ?.MakeGenericMethod(prop.PropertyType)
                                    .Invoke(null, new object[] { nObj });

                                prop.SetValue(obj, setVal);
                            }
                            else
                            {
                                prop.SetValue(obj, Convert.ChangeType(val, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType));
                            }
                        }
                    }

                    result = obj;
                }

                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        #endregion

        #region overrides

        public override string ToString()
        {
            // The pooled builder is sized at roughly 64 chars per entry. For example 3 named
            // members and 2 items request 320.
            StringBuilder s = _tlsb.Get((_named.Count + _numbered.Count) * 64);
            Serialize(s);
            return s.ToString();
        }

        /// <summary>
        /// Any object with a non-zero array length, or built from an array, is written as an array and its named members are
        /// dropped, so the parser's "length" entry never appears in the output.
        /// </summary>
        private void Serialize(StringBuilder s)
        {
            // An empty parsed array has a length of 0 and is written as [].
            if (_arrayLength > 0 || _isArray)
            {
                // array
                s.Append('[');
                for (var i = 0; i < _arrayLength; i++)
                {
                    if (i > 0)
                        s.Append(',');

                    // An index below the length that was never set is written as null.
                    _numbered.TryGetValue(i, out object? val);
                    if (val is JsonObject obj)
                        obj.Serialize(s);
                    else
                        SerializePrimitive(s, val);
                }

                s.Append(']');
            }
            else
            {
                // object
                var first = true;
                s.Append('{');
                foreach (string key in _named.Keys)
                {
                    if (!first)
                        s.Append(',');
                    first = false;

                    s.Append('"');
                    s.Append(JsonEncoder.Encode(key));
                    s.Append("\":");

                    object? val = _named[key];
                    if (val is JsonObject obj)
                        obj.Serialize(s);
                    else
                        SerializePrimitive(s, val);
                }

                s.Append('}');
            }
        }

        /// <summary>
        /// Only bool, int, long, float, double, decimal, short, byte, string and char are written. Any
        /// other type appends nothing and leaves an invalid "key": sequence.
        /// </summary>
        private static void SerializePrimitive(StringBuilder s, object? o)
        {
            if (o == null)
            {
                s.Append("null");
                return;
            }

            // get a type code for this value
            Type t = o.GetType();

            if (t == typeof(bool))
            {
                s.Append((bool)o ? "true" : "false");
            }
            else if (t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(short) || t == typeof(byte))
            {
                // Uses invariant number formatting, so the decimal separator is always a dot.
                s.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
            }
            else if (t == typeof(string))
            {
                s.Append('"');
                s.Append(JsonEncoder.Encode((string)o));
                s.Append('"');
            }
            else if (t == typeof(char))
            {
                s.Append('"');
                s.Append(JsonEncoder.Encode(((char)o).ToString()));
                s.Append('"');
            }
        }

        #endregion
    }
}
