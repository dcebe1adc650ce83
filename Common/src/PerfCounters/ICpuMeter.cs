/*
 * Exposes a CPU reading as an integer; implementations must be disposed.
 */
using System;


namespace Common.PerfCounters
{
    public interface ICpuMeter : IDisposable
    {
        int Value { get; }
    }
}
