/*
 * Counts calls per UTC wall-clock second and allows them while the count stays within
 * MaxThroughput, which subclasses override; the base limit of 0 allows everything.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace TrouterLibrary.Trouter.Throttlers
{
    public class RateThrottler : IRateThrottler
    {
        private int _currentCount;
        private long _currentSecond;

        protected RateThrottler()
        {
        }

        protected virtual int MaxThroughput
        {
            get => 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsAllow()
        {
            long currentSecond = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

            if (currentSecond != _currentSecond)
            {
                _currentSecond = currentSecond;
                _currentCount = 0;
            }

            int maxThroughput = MaxThroughput;
            // Denied calls still raise the count; e.g. with a limit of 5, the sixth and later
            // calls in the same second return false.
            int newCount = Interlocked.Increment(ref _currentCount);
            return maxThroughput == 0 || newCount <= maxThroughput;
        }
    }
}
