/*
 * Parses JSON text into JsonObject trees by recursive descent over a shared cursor, and writes CLR
 * objects back out as JSON. ParseInternal reads one object or array and calls itself for nested
 * ones with depth plus one. It returns null on any error, and Parse, Parse<T> and IsValidJson
 * report that as failure. Array items are stored by index with a named "length" entry, numbers
 * become long or double, and string values are decoded by JsonEncoder. Serialize hands a
 * JsonObject to its own ToString and otherwise walks values by runtime type with reflection.
 */
namespace Common.Json
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using Common.Pooling;

    public static class JsonParser
    {
        private static readonly ThreadLocalStringBuilder _threadLocalStringBuilder = new(2048, 8192);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsValidJson(string? json, int maxDepth = 8)
        {
            var cursor = 0;
            // Validity means exactly what Parse accepts, including the depth limit, so input
            // nested deeper than maxDepth counts as invalid.
            return ParseInternal(json, ref cursor, 1, maxDepth) != null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JsonObject? Parse(string? json, int maxDepth = 8)
        {
            var cursor = 0;
            // Depth starts at 1, so with the default maxDepth of 8, eight nested levels parse and
            // a ninth makes the whole result null.
            return ParseInternal(json, ref cursor, 1, maxDepth);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T? Parse<T>(string json, int maxDepth = 8)
        {
            var cursor = 0;
            dynamic? obj = ParseInternal(json, ref cursor, 1, maxDepth);
            // The cast on a dynamic value goes through JsonObject.TryConvert; a failed conversion
            // surfaces as an exception from the runtime binder, not as default.
            return obj == null ? default : (T?)obj;
        }

        /// <summary>
        /// On success, cursor is left just past the closing bracket; a nested call moves the
        /// caller's cursor past the nested value.
        /// </summary>
        private static JsonObject? ParseInternal(string? json, ref int cursor, int depth, int maxDepth)
        {
            if (json == null)
                return null;

            if (depth > maxDepth)
                return null;

            if (!SkipWhiteSpaces(json, ref cursor))
                return null;

            // Only an object or array can start here, so a bare top-level scalar such as "5" is
            // rejected.
            if (json[cursor] != '{' && json[cursor] != '[')
                return null;

            var isArray = json[cursor] == '[';
            ++cursor; // skip the opening bracket

            var obj = new JsonObject(isArray);
            var i = 0; // array index

            while (true)
            {
                // Skip white spaces
                if (!SkipWhiteSpaces(json, ref cursor))
                    return null;

                // there is at least one valid character present
                if (json[cursor] == '}' || json[cursor] == ']')
                    // we have reached the end of object
                    break;

                string? key = null;

                // if parsing an array, then we do not need key
                if (!isArray)
                {
                    // key start
                    if (json[cursor] == '"')
                        // skip the opening quote
                        key = ReadQuotedString(json, ref cursor);
                    else
                        key = ReadUntil(json, ref cursor, ':');

                    // This also catches an unterminated quoted key and an unquoted key with no
                    // colon, which both come back null.
                    if (string.IsNullOrWhiteSpace(key))
                        return null;

                    if (!SkipWhiteSpaces(json, ref cursor))
                        return null;

                    if (json[cursor] != ':')
                        return null;

                    ++cursor;

                    if (!SkipWhiteSpaces(json, ref cursor))
                        return null;
                }

                object? val;

                if (json[cursor] == '"')
                {
                    // opening quote
                    string? s = ReadQuotedString(json, ref cursor);
                    if (s == null)
                        return null;

                    val = JsonEncoder.Decode(s);
                }
                else if (json[cursor] == '{' || json[cursor] == '[')
                {
                    // object start
                    val = ParseInternal(json, ref cursor, depth + 1, maxDepth);
                    if (val == null)
                        return null;
                }
                else
                {
                    // value
                    int end = cursor;
                    var isInteger = true;
                    while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']' && !char.IsWhiteSpace(json[end]))
                    {
                        // this is the fastest check for numeric digit
                        if (json[end] < '0' || json[end] > '9')
                        {
                            // if we see any character other than digits in first char, then it's not an integer
                            if (end > cursor || json[end] != '-')
                                isInteger = false;
                        }

                        ++end;
                    }

                    // A token that runs to the end of the text has no closing bracket after it, so
                    // the input is incomplete.
                    if (end >= json.Length)
                        return null;

                    string str = json.Substring(cursor, end - cursor);
                    // An empty token, as in "[,1]" or {"a":}, is stored as null.
                    if (string.IsNullOrEmpty(str))
                        val = null;
                    else if (isInteger)
                    {
                        // An integer outside the long range, such as 9223372036854775808, fails
                        // the whole parse instead of falling back to double. A lone "-" also fails
                        // here.
                        if (!long.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                            return null;

                        val = l;
                    }
                    else if (str.Equals("true", StringComparison.OrdinalIgnoreCase))
                        val = true;
                    else if (str.Equals("false", StringComparison.OrdinalIgnoreCase))
                        val = false;
                    else if (str.Equals("null", StringComparison.OrdinalIgnoreCase))
                        val = null;
                    else
                    {
                        // Culture-invariant parse, so "1.5" is read the same under every culture.
                        if (!double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                            return null;

                        val = d;
                    }

                    cursor = end;
                }

                // Object keys go through Set, so a repeated key keeps its last value.
                if (isArray)
                    obj.Set(i, val);
                else
                    obj.Set(key!, val);

                // Skip white spaces
                if (!SkipWhiteSpaces(json, ref cursor))
                    return null;

                // i is incremented before leaving so it counts the last item. Whether the next
                // character is the right closing bracket is checked only after the loop, so "[1
                // 2]" reaches the final return null.
                if (json[cursor] != ',')
                {
                    ++i;
                    break; // now we see either '}' or ']' and we are done
                }

                // After a comma the loop restarts and may meet a closing bracket at once, so
                // "[1,]" is accepted with a length of 1.
                ++cursor;
                ++i;
            }

            // A mismatched closer, as in "[1}", matches neither branch and ends in the final null.
            if (!isArray && json[cursor] == '}')
            {
                ++cursor; // skip the closing bracket

                // after parsing at the base level...
                if (depth == 1 && SkipWhiteSpaces(json, ref cursor))
                    // if there seems to be more content after this point...
                    return null;

                return obj;
            }

            if (isArray && json[cursor] == ']')
            {
                // Records the item count as a named "length" entry. For "[1,2]" i is 2, and for an
                // empty array "[]" it is 0.
                obj.Set("length", i);
                ++cursor; // skip the closing bracket

                // after parsing at the base level...
                if (depth == 1 && SkipWhiteSpaces(json, ref cursor))
                    // if there seems to be more content after this point...
                    return null;

                return obj;
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool SkipWhiteSpaces(string json, ref int cursor)
        {
            // False means the text ended, which every caller treats as truncated input.
            while (cursor < json.Length && char.IsWhiteSpace(json[cursor]))
                ++cursor;

            return cursor < json.Length;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string? ReadQuotedString(string json, ref int cursor)
        {
            var start = cursor;
            if (json[cursor] != '"')
                return null;

            ++cursor; // skip opening quote

            while (cursor < json.Length)
            {
                if (json[cursor] == '"')
                {
                    ++cursor; // skip closing quote
                    return json.Substring(start + 1, cursor - start - 2);
                }

                if (json[cursor] == '\\')
                {
                    ++cursor;
                    if (json[cursor] == 'u')
                        cursor += 4; // skip 4 hex digits
                    else
                        ++cursor;
                }
                else
                {
                    ++cursor;
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string? ReadUntil(string json, ref int cursor, char terminator)
        {
            // The result excludes the terminator and leaves cursor on it; if the terminator never
            // appears, null is returned with cursor at the end.
            var start = cursor;
            while (cursor < json.Length && json[cursor] != terminator)
                ++cursor;

            if (cursor < json.Length)
                return json.Substring(start, cursor - start);

            return null;
        }

        #region Serialization

        /// <summary>
        /// Serializes a C# object to JSON string
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <returns>JSON string representation of the object</returns>
        public static string Serialize(object obj)
        {
            // A JsonObject is written by its own serializer, so arrays parsed here come out
            // without their "length" entry.
            if (obj is JsonObject jsonObject)
                return jsonObject.ToString();

            StringBuilder jsonBuilder = _threadLocalStringBuilder.Get(0);
            SerializeInternal(jsonBuilder, obj);
            return jsonBuilder.ToString();
        }

        /// <summary>
        /// Internal method that handles the recursive serialization of objects
        /// </summary>
        private static void SerializeInternal(StringBuilder json, object? obj)
        {
            if (obj == null)
            {
                json.Append("null");
                return;
            }

            Type type = obj.GetType();

            // Handle primitive types
            if (type == typeof(bool))
            {
                json.Append((bool)obj ? "true" : "false");
            }
            else if (type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) ||
                     type == typeof(decimal) || type == typeof(short) || type == typeof(byte) || type == typeof(sbyte) ||
                     type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong))
            {
                // Culture-invariant formatting; non-finite values are written as null.
                if ((obj is double dbl && !double.IsFinite(dbl)) || (obj is float flt && !float.IsFinite(flt)))
                    json.Append("null");
                else
                    json.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
            }
            else if (type.IsEnum)
            {
                // Enums are written as their underlying number, not their name; a member with
                // value 2 appears as 2.
                json.Append(Convert.ToString(Convert.ChangeType(obj, Enum.GetUnderlyingType(type)), CultureInfo.InvariantCulture));
            }
            else if (type == typeof(DateTime))
            {
                json.Append('"');
                // The round-trip "o" format keeps the full precision and the Kind information of
                // the value.
                json.Append(((DateTime)obj).ToString("o", CultureInfo.InvariantCulture));
                json.Append('"');
            }
            else if (type == typeof(string))
            {
                json.Append('"');
                json.Append(JsonEncoder.Encode((string)obj));
                json.Append('"');
            }
            else if (type == typeof(char))
            {
                json.Append('"');
                json.Append(JsonEncoder.Encode(((char)obj).ToString()));
                json.Append('"');
            }
            // Handle arrays and collections
            else if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var first = true;
                json.Append('[');

                // GetEnumerator is found by reflection on the runtime type and invoked with no
                // arguments, and each element is serialized by its own runtime type.
                var iterator = (IEnumerator)type.GetMethod("GetEnumerator")!.Invoke(obj, Array.Empty<object>())!;
                while (iterator.MoveNext())
                {
                    if (!first)
                        json.Append(",");
                    first = false;

                    SerializeInternal(json, iterator.Current);
                }

                json.Append(']');
            }
            else
            {
                var first = true;
                json.Append('{');

                // Every public instance property is read, except indexers, which are skipped.
                // Cyclic references recurse without limit.
                foreach (PropertyInfo prop in type.GetProperties())
                {
                    if (prop.GetIndexParameters().Length > 0)
                        continue;

                    if (!first)
                        json.Append(',');

                    first = false;

                    // Add property name
                    json.Append('"');
                    // Property names go through the same encoder as string values, and each value
                    // recurses through this method.
                    json.Append(JsonEncoder.Encode(prop.Name));
                    json.Append("\":");

                    // Add property value recursively
                    SerializeInternal(json, prop.GetValue(obj));
                }

                json.Append('}');
            }
        }

        #endregion
    }
}
