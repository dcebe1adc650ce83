namespace Common.PerfCounters
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Machine CPU use in percent, averaged over a window: the window is split into numSamples
    /// periods, and Value is the mean of the busy share of the last numSamples periods (0 until the
    /// first period has passed). Samples come from the kernel's CPU times in /proc/stat.
    /// </summary>
    public sealed class CpuMeter : ICpuMeter
    {
        private readonly MovingAverage _average;
        private readonly Timer _timer;
        private SystemTimes _last;

        public CpuMeter(TimeSpan window, int numSamples)
        {
            _average = new MovingAverage(numSamples);
            _last = ReadSystemTimes();
            TimeSpan period = window / numSamples;
            _timer = new Timer(_ => Sample(), null, period, period);
        }

        public int Value => (int)Math.Round(_average.Average());

        public void Dispose()
        {
            _timer.Dispose();
        }

        private void Sample()
        {
            SystemTimes now = ReadSystemTimes();
            // kernel includes idle time, as on Windows; busy is what is left of the total.
            long total = (now.kernel - _last.kernel) + (now.user - _last.user);
            long idle = now.idle - _last.idle;
            _last = now;
            if (total > 0)
            {
                _average.Add(100.0 * (total - idle) / total);
            }
        }

        /// <summary>
        /// The first line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ..." in
        /// clock ticks. Without it (another OS) all times stay 0 and the meter reads 0.
        /// </summary>
        private static SystemTimes ReadSystemTimes()
        {
            var times = new SystemTimes();
            try
            {
                string[] fields = (File.ReadLines("/proc/stat").FirstOrDefault() ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 8 || fields[0] != "cpu")
                {
                    return times;
                }

                long Field(int i) => long.Parse(fields[i]);
                times.user = Field(1) + Field(2);
                times.idle = Field(4) + Field(5);
                times.kernel = Field(3) + Field(6) + Field(7) + times.idle;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return times;
        }
    }
}
