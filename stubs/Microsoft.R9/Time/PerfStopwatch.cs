// Stand-in for Microsoft.R9.Extensions.Time.PerfStopwatch (R9): an allocation-free stopwatch over Stopwatch timestamps.
using System;
using System.Diagnostics;

namespace Microsoft.R9.Extensions.Time
{
    /// <summary>Measures time from <see cref="StartNew"/>; a struct, so starting one allocates nothing.</summary>
    public readonly struct PerfStopwatch
    {
        private readonly long _start;

        private PerfStopwatch(long start)
        {
            _start = start;
        }

        public static PerfStopwatch StartNew()
        {
            return new PerfStopwatch(Stopwatch.GetTimestamp());
        }

        public TimeSpan Elapsed
        {
            get { return Stopwatch.GetElapsedTime(_start); }
        }

        public long ElapsedMilliseconds
        {
            get { return (long)Elapsed.TotalMilliseconds; }
        }
    }
}
