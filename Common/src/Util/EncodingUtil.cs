namespace Common.Util
{
    using System.Text;

    /// <summary>
    /// Encoding helpers.
    /// </summary>
    public static class EncodingUtil
    {
        /// <summary>
        /// UTF-8 encoding that does not emit a byte order mark.
        /// </summary>
        public static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
    }
}
