#nullable enable

namespace Common.Util
{
    using System;

    /// <summary>
    /// Utility methods to convert Trouter MDS datetime <see cref="long"/> timestamps to <see cref="DateTime"/> UTC format
    /// </summary>
    public static class TrouterDateTimeUtil
    {
        /// @brief Unix epoch time.
        /// This is Jan 1, 1970 00:00:00 GMT (and set to UTC).
        /// Use DateTimeOffset.ToUnixTimeMilliseconds() to save CPU.
        /// The ticks of this value is "621355968000000000" or 0x899DDB8F26FC0000
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// TTLs are sent in whole seconds, so anything below one second cannot be expressed.
        /// </summary>
        public static readonly TimeSpan MinimumTtl = TimeSpan.FromSeconds(1); //our Web API accepts seconds granularity

        /// <summary>
        /// Roughly -62135596800000 and 253402300800000 ms. Clamping to these keeps AddMilliseconds
        /// from throwing on values outside the DateTime range.
        /// </summary>
        private static readonly long _minTimestamp = DateTimeToUnixTimestamp(DateTime.MinValue);
        private static readonly long _maxTimestamp = DateTimeToUnixTimestamp(DateTime.MaxValue);

        /// <summary>
        /// Convert the supplied Unix timestamp in milliseconds from jan 1 1970 UTC to <see cref="DateTime"/> timestamp.
        /// </summary>
        /// <param name="millisecsSinceEpoch">Time in Unix epoch in milliseconds</param>
        /// <returns>Time in standard <see cref="DateTime"/> UTC representation</returns>
        public static DateTime UnixTimestampToDateTime(this long millisecsSinceEpoch)
        {
            // Out-of-range input saturates to MinValue or MaxValue rather than failing.
            if (millisecsSinceEpoch <= _minTimestamp)
            {
                return DateTime.MinValue;
            }

            if (millisecsSinceEpoch >= _maxTimestamp)
            {
                return DateTime.MaxValue;
            }

            // values outside the representable range are handled above, so this does not throw
            return UnixEpoch.AddMilliseconds(millisecsSinceEpoch);
        }

        // Extension version
        public static DateTime ToDateTime(this long? unixTimestamp, DateTime defValue = default) => unixTimestamp.HasValue ? UnixTimestampToDateTime(unixTimestamp.Value) : defValue;

        /// <summary>
        /// Converts UTC timestamp to milliseconds since the Unix epoch.
        /// </summary>
        /// <param name="date">Timestamp to convert.</param>
        /// <returns>Milliseconds since the Unix epoch.</returns>
        public static long DateTimeToUnixTimestamp(DateTime date)
        {
            // The date's Kind is ignored, so a local DateTime is treated as if it were UTC.
            // Fractional milliseconds are truncated toward zero.
            return (long)(date - UnixEpoch).TotalMilliseconds;
        }

        // Extension version
        public static long ToUnixTimestamp(this DateTime date) => DateTimeToUnixTimestamp(date);

        /// <summary>
        /// Returns lower of two timespans to avoid conditionals.
        /// </summary>
        public static TimeSpan Min(TimeSpan ts1, TimeSpan ts2) => ts1 <= ts2 ? ts1 : ts2;

        /// <summary>
        /// Returns higher of two timespans to avoid conditionals.
        /// </summary>
        public static TimeSpan Max(TimeSpan ts1, TimeSpan ts2) => ts1 >= ts2 ? ts1 : ts2;

        /// <summary>
        /// Returns value clamped to be between low and high.
        /// </summary>
        public static TimeSpan Clamp(TimeSpan value, TimeSpan low, TimeSpan high)
            => value > high ? high : (value < low ? low : value); // will hopefully be inlined so that the JIT sees the actual conditionals and optimizes the best way

        /// <summary>
        /// Values below 1000 are taken as seconds, others as milliseconds: "30" becomes 30 s, while
        /// "1500" becomes 1.5 s. Negative values are also multiplied by 1000, and non-numeric input
        /// returns defaultTtl.
        /// </summary>
        public static TimeSpan? ParseAndNormalizeTtl(string ttlNumber, TimeSpan? defaultTtl = null)
        {
            if (long.TryParse(ttlNumber, out long secondsOrMillis))
            {
                if (secondsOrMillis < 1000)
                {
                    // they really meant seconds
                    secondsOrMillis *= 1000;
                }

                return TimeSpan.FromMilliseconds(secondsOrMillis);
            }

            return defaultTtl;
        }
    }
}
