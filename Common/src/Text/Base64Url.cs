namespace Common.Text
{
    using System;

    /// <summary>
    /// Base64 with the URL-safe alphabet ('-' and '_') and no padding (RFC 4648 section 5).
    /// </summary>
    public static class Base64Url
    {
        /// <summary>Null gives null, as Sha256Creator gives for a null text.</summary>
        public static string Encode(byte[] data)
        {
            return data == null ? null : Encode(data, 0, data.Length);
        }

        public static string Encode(byte[] data, int offset, int count)
        {
            return System.Buffers.Text.Base64Url.EncodeToString(new ReadOnlySpan<byte>(data, offset, count));
        }

        /// <summary>Throws <see cref="FormatException"/> for text that is not Base64Url.</summary>
        public static byte[] Decode(string text)
        {
            return System.Buffers.Text.Base64Url.DecodeFromChars(text);
        }
    }
}
