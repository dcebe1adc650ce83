namespace Common.Text
{
    /// <summary>
    /// String helpers for values that end up in logs and telemetry.
    /// </summary>
    public static class StringExtensions
    {
        public const int DefaultMaxLength = 256;

        /// <summary>The text cut to at most maxLength characters; null stays null.</summary>
        public static string Shorten(this string text, int maxLength = DefaultMaxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, maxLength);
        }
    }
}
