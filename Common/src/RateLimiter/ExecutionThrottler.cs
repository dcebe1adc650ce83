namespace Common.RateLimiter
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Paces repeated runs of one job: DelayNext waits until the next run may start, which is at
    /// least MinTimeBetweenRuns and, when MaxRatePerSecond is positive, 1/MaxRatePerSecond after the
    /// previous run. A run that comes late does not make the following ones come sooner.
    /// </summary>
    public sealed class ExecutionThrottler
    {
        private readonly object _lock = new object();
        private long _nextRunTimestamp;

        public TimeSpan MinTimeBetweenRuns { get; set; } = TimeSpan.Zero;

        /// <summary>Zero or less means no rate limit.</summary>
        public double MaxRatePerSecond { get; set; }

        /// <summary>
        /// Waits for the next allowed run; false when the token was cancelled first, and the run
        /// should then not happen.
        /// </summary>
        public async Task<bool> DelayNext(CancellationToken token)
        {
            TimeSpan wait;
            lock (_lock)
            {
                long now = Stopwatch.GetTimestamp();
                long start = Math.Max(now, _nextRunTimestamp);
                _nextRunTimestamp = start + (long)(Interval().TotalSeconds * Stopwatch.Frequency);
                wait = TimeSpan.FromSeconds((double)(start - now) / Stopwatch.Frequency);
            }

            if (token.IsCancellationRequested)
            {
                return false;
            }

            if (wait <= TimeSpan.Zero)
            {
                return true;
            }

            try
            {
                await Task.Delay(wait, token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        private TimeSpan Interval()
        {
            double rate = MaxRatePerSecond;
            TimeSpan rateInterval = rate > 0 ? TimeSpan.FromSeconds(1 / rate) : TimeSpan.Zero;
            return rateInterval > MinTimeBetweenRuns ? rateInterval : MinTimeBetweenRuns;
        }
    }
}
