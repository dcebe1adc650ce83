/*
 * Defines the JSON shape of a retry policy with hyphenated keys. When retry-periods-ms is present,
 * it takes precedence over retry-period-ms. backoff-type is read by enum name, such as "Linear",
 * as well as by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Common.MessageStore
{
    public class RetryPolicyConfiguration
    {
        [JsonProperty("number-of-retries")]
        public int NumberOfRetries { get; set; }
        [JsonProperty("retry-period-ms")]
        public int RetryPeriod { get; set; }
        [JsonProperty("retry-periods-ms")]
        public int[]? RetryPeriods { get; set; }
        [JsonProperty("spread-percent")]
        public int SpreadPercent { get; set; }
        [JsonProperty("backoff-type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RetryPolicy.BackoffType BackoffType { get; set; }
    }
}
