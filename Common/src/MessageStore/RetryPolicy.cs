/*
 * Decides whether a retry is allowed and how long to wait before it. Retry counts are 1-based:
 * retry n uses the nth configured period, or the last period once n passes the end of the list.
 * Constant backoff uses that period as is, while linear backoff multiplies it by n. The result is
 * then randomized within plus or minus spreadPercent. CreateFromConfiguration builds a policy from
 * JSON and returns null for null or empty text.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace Common.MessageStore
{
    public class RetryPolicy
    {
        public enum BackoffType
        {
            Constant,
            Linear
        }

        // NumberOfRetries == 0 is a valid configuration to try only once and NOT retry if fails;
        // Use NumberOfRetries == -1 to retry infinitely.
        private readonly int _numberOfRetries;
        // index starts with 1 (i.e. RetryPeriods[0] gives you the first retry period)
        private readonly int[] _retryPeriods;
        private readonly int _spreadPercent;
        private readonly BackoffType _backoffType;

        private static readonly Random _delayRandomizer = new Random();

        public RetryPolicy(int numberOfRetries, int[] retryPeriods, int spreadPercent, BackoffType backoffType)
        {
            _numberOfRetries = numberOfRetries;
            _retryPeriods = retryPeriods;
            _spreadPercent = spreadPercent;
            _backoffType = backoffType;
        }

        /// <summary>
        /// When retry-periods-ms is absent, the single retry-period-ms becomes a one-element list,
        /// so every retry uses that period.
        /// </summary>
        public RetryPolicy(RetryPolicyConfiguration retryPolicyConfiguration)
            : this (retryPolicyConfiguration.NumberOfRetries,
                retryPolicyConfiguration.RetryPeriods ?? new[] { retryPolicyConfiguration.RetryPeriod },
                retryPolicyConfiguration.SpreadPercent, retryPolicyConfiguration.BackoffType)
        {
        }

        /// <summary>
        /// With 3 retries, counts up to 3 pass and 4 fails. A value of -1 allows any count.
        /// </summary>
        public bool CanRetry(int retryCount) => _numberOfRetries == -1 || retryCount <= _numberOfRetries; 

        public TimeSpan GetDelay(int retryCount)
        {
            var baseDelay = GetBaseDelay(retryCount);
            var spread = baseDelay * _spreadPercent / 100;
            // Integer math and an exclusive upper bound apply. For example, a base of 1000 ms with
            // 20% spread gives spread 200 and a delay from 800 to 1199 ms. A spread of 0 returns
            // exactly the base.
            return TimeSpan.FromMilliseconds(_delayRandomizer.Next(baseDelay - spread, baseDelay + spread));
        }

        private int GetBaseDelay(int retryCount)
        {
            var retryPeriod = GetRetryPeriod(retryCount);
            
            // For example, with periods [100, 500] and linear backoff, retry 3 uses the last
            // period 500 and waits a base of 1500 ms.
            return _backoffType switch
            {
                BackoffType.Constant => retryPeriod,
                _ => retryCount * retryPeriod,
            };
        }

        private int GetRetryPeriod(int retry)
        {
            // Retry must be at least 1, because retry 1 maps to index 0.
            if (retry <= _retryPeriods.Length)
            {
                return _retryPeriods[retry - 1];
            }

            // out of boundaries hence set the maximum
            return _retryPeriods.Last();
        }

        public static RetryPolicy? CreateFromConfiguration(string policyConfig)
        {
            if (!string.IsNullOrEmpty(policyConfig))
            {
                // Fields missing from the JSON keep their defaults of 0, null or Constant.
                var retryPolicyConfiguration = JsonConvert.DeserializeObject<RetryPolicyConfiguration>(policyConfig);
                return new RetryPolicy(retryPolicyConfiguration);
            }

            return null;
        }
    }
}
