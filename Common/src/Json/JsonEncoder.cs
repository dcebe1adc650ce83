/*
 * Escapes text for use inside a JSON string literal and turns such escapes back into characters.
 * Both methods scan the input once and borrow a builder only at the first character that needs
 * work, copying the untouched prefix before it. When no such character appears, the input string
 * itself is returned with no copy. Decode returns null for a malformed escape instead of throwing,
 * and both return null for null input.
 */
using System;
using System.Text;
using Common.Pooling;

namespace Common.Json
{
    public static class JsonEncoder
    {
        /// <summary>
        /// The builders are per thread, so Encode and Decode can run concurrently. Each call takes
        /// the builder back through Get.
        /// </summary>
        private static readonly ThreadLocalStringBuilder _strBuilder = new ThreadLocalStringBuilder(initialCapacity: 128, maxRetainedCapacity: 512);

        /// <summary>
        /// Escapes quote, backslash and control characters below U+0020, without surrounding
        /// quotes. The input string is returned as-is when nothing needs escaping.
        /// </summary>
        public static string Encode(string text)
        {
            if (text == null)
                return null;

            StringBuilder resultStr = null;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\"' || text[i] == '\\' || text[i] < ' ')
                {
                    if (resultStr == null)
                    {
                        // Capacity of about 125% of the length leaves room for a few escapes
                        // without growing.
                        resultStr = _strBuilder.Get(capacity: text.Length * 5 / 4);
                        // Copies everything before index i, which needed no escaping, so later
                        // characters can be appended one by one.
                        resultStr.Append(text.Substring(0, i));
                    }

                    resultStr.Append('\\');

                    // Quote, backslash and the five common control characters get short escapes,
                    // so "a\"b" becomes a\\\"b as characters a, \, ", b.
                    if (text[i] == '\"')
                        resultStr.Append('\"');
                    else if (text[i] == '\\')
                        resultStr.Append('\\');
                    else if (text[i] == '\r')
                        resultStr.Append('r');
                    else if (text[i] == '\n')
                        resultStr.Append('n');
                    else if (text[i] == '\t')
                        resultStr.Append('t');
                    else if (text[i] == '\b')
                        resultStr.Append('b');
                    else if (text[i] == '\f')
                        resultStr.Append('f');
                    else
                    {
                        resultStr.Append('u');
                        var val = (int)text[i];
                        resultStr.Append(val.ToString("X4"));
                    }
                }
                else if (resultStr != null)
                    resultStr.Append(text[i]);
            }

            // A null builder means no character needed escaping.
            return resultStr == null ? text : resultStr.ToString();
        }

        public static string Decode(string json)
        {
            if (json == null)
                return null;

            StringBuilder resultStr = null;

            for (int i = 0; i < json.Length; i++)
            {
                if (json[i] == '\\')
                {
                    if (resultStr == null)
                    {
                        // Decoded text is never longer than its input, so the input length is
                        // always enough capacity.
                        resultStr = _strBuilder.Get(json.Length);
                        resultStr.Append(json.Substring(0, i));
                    }

                    // Moves from the backslash to the escape letter; the loop's own increment
                    // later steps past that letter.
                    i++;

                    // A backslash as the last character has no escape letter, so the input is
                    // malformed.
                    if (i >= json.Length)
                        return null;

                    // Besides the JSON escapes, \' is also accepted and turned into a single
                    // quote.
                    if (json[i] == '\"')
                        resultStr.Append('\"');
                    else if (json[i] == '\'')
                        resultStr.Append('\'');
                    else if (json[i] == '\\')
                        resultStr.Append('\\');
                    else if (json[i] == '/')
                        resultStr.Append('/');
                    else if (json[i] == 'r')
                        resultStr.Append('\r');
                    else if (json[i] == 'n')
                        resultStr.Append('\n');
                    else if (json[i] == 't')
                        resultStr.Append('\t');
                    else if (json[i] == 'b')
                        resultStr.Append('\b');
                    else if (json[i] == 'f')
                        resultStr.Append('\f');
                    else if (json[i] == 'u')
                    {
                        // Needs four hex digits after 'u'. Convert.ToInt32 with base 16 throws on
                        // non-hex, which the catch turns into null.
                        if (i + 4 >= json.Length)
                            return null;

                        try
                        {
                            var s = json.Substring(i + 1, 4);
                            var val = Convert.ToInt32(s, 16);
                            i += 4;
                            resultStr.Append((char)val);
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    }
                    else
                        return null; // invalid
                }
                else if (resultStr != null)
                    resultStr.Append(json[i]);
            }

            // With no backslash found, the input is returned unchanged.
            return resultStr == null ? json : resultStr.ToString();
        }
    }
}
