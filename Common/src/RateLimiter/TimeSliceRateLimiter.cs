namespace Common.RateLimiter
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Allows at most maxPerSlice events in each time slice (a fixed window that starts with the
    /// first event after the previous slice ended). Thread safe.
    /// </summary>
    public sealed class TimeSliceRateLimiter
    {
        private readonly object _lock = new object();
        private readonly long _sliceTicks;
        private readonly int _maxPerSlice;
        private long _sliceStart;
        private int _count;

        public TimeSliceRateLimiter(TimeSpan slice, int maxPerSlice)
        {
            _sliceTicks = (long)(slice.TotalSeconds * Stopwatch.Frequency);
            _maxPerSlice = maxPerSlice;
            _sliceStart = Stopwatch.GetTimestamp() - _sliceTicks;
        }

        /// <summary>Counts one event; false when the current slice already had maxPerSlice.</summary>
        public bool IsAllowedSingle()
        {
            lock (_lock)
            {
                long now = Stopwatch.GetTimestamp();
                if (now - _sliceStart >= _sliceTicks)
                {
                    _sliceStart = now;
                    _count = 0;
                }

                if (_count >= _maxPerSlice)
                {
                    return false;
                }

                _count++;
                return true;
            }
        }
    }
}
