/*
 * Three time counters, idle, kernel and user, stored as longs.
 */
namespace Common.PerfCounters
{
    internal struct SystemTimes
    {
        public long idle, kernel, user;
    }
}
