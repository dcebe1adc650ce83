namespace Common.Util
{
    using System.Collections.Concurrent;
    using System.CodeDom.Compiler;
    using System.Threading;

    /// <summary>
    /// <see cref="HealthStatus"/> extension methods.
    /// </summary>
    public static class HealthStatusExtensions
    {
        /// <summary>
        /// The maximum number of elements the dictionary will have.
        /// </summary>
        private const int MaxElements = 256;

        /// <summary>
        /// Get the <see cref="string"/> that represents the current object using the <see cref="System.Globalization.CultureInfo.InvariantCulture"/> for formatting.
        /// </summary>
        /// <param name="value">The value to format.</param>
        /// <returns>The <see cref="string"/>  that represents the current object using the <see cref="System.Globalization.CultureInfo.InvariantCulture"/> for formatting. Never null.</returns>
        [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        public static string ToInvariantString(this HealthStatus value)
        {
            switch ((uint)value)
            {
                case 0U: return nameof(HealthStatus.Offline);
                case 1U: return nameof(HealthStatus.NotEnoughResources);
                case 2U: return nameof(HealthStatus.Online);
                case 3U: return nameof(HealthStatus.Unhealthy);
            }

            if (__ToInvariantString_CacheDictionary == null)
            {
                __ToInvariantString_CacheDictionary = new ConcurrentDictionary<int, string>();
            }

            if (__ToInvariantString_CacheDictionary.TryGetValue((int)value, out string result))
            {
                return result;
            }

            result = value.ToString();

            if (__ToInvariantString_ApproximateCacheCount < MaxElements)
            {
                _ = Interlocked.Increment(ref __ToInvariantString_ApproximateCacheCount);
                __ToInvariantString_CacheDictionary[(int)value] = result;
            }

            return result;
        }

        /// <summary>
        /// The names of the <see cref="HealthStatus"/> named constants, indexed by value.
        /// </summary>
        [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static readonly string[] __ToInvariantString_LookupArray = new string[] {
            nameof(HealthStatus.Offline), nameof(HealthStatus.NotEnoughResources), nameof(HealthStatus.Online), nameof(HealthStatus.Unhealthy),
        };

        /// <summary>
        /// The dictionary used to cache the strings of <see cref="HealthStatus"/> values that are not named constants.
        /// </summary>
        [GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
        private static ConcurrentDictionary<int, string> __ToInvariantString_CacheDictionary;

        /// <summary>
        /// The approximate number of elements in <see cref="__ToInvariantString_CacheDictionary"/>.
        /// </summary>
        private static volatile int __ToInvariantString_ApproximateCacheCount;
    }
}
