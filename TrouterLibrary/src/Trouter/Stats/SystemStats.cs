/*
 * Reports process and machine times, plus CPU usage over 1, 5 and 15 minute windows, as a data
 * contract. The three CpuMeter instances are created at construction and live until Dispose. The
 * CPU properties read each meter's current value. The time properties are static and are computed
 * again on every read.
 */
using Common.PerfCounters;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TrouterLibrary.Trouter.Stats
{
    [DataContract]
    public class SystemStats : IDisposable
    {
        private readonly CpuMeter _cpu1min;
        private readonly CpuMeter _cpu5min;
        private readonly CpuMeter _cpu15min;
        private bool _disposed;

        public SystemStats()
        {
            _cpu1min = new CpuMeter(TimeSpan.FromMinutes(1), 4);
            _cpu5min = new CpuMeter(TimeSpan.FromMinutes(5), 4);
            _cpu15min = new CpuMeter(TimeSpan.FromMinutes(15), 4);
            _disposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the meters are disposed at most once.
            if (_disposed)
            {
                return;
            }

            // A call with false only sets the flag and leaves the meters untouched.
            if (disposing)
            {
                _cpu1min.Dispose();
                _cpu5min.Dispose();
                _cpu15min.Dispose();
            }

            _disposed = true;
        }


        [DataMember(Name = "currentTime")]
        public static DateTime CurrentTime
        {
            get
            {
                return DateTime.UtcNow;
            }
        }

        [DataMember(Name = "startTime")]
        public static DateTime StartTime
        {
            get
            {
                // The value is converted to UTC to match CurrentTime, and a new Process object is
                // obtained on each read.
                return Process.GetCurrentProcess().StartTime.ToUniversalTime();
            }
        }

        [DataMember(Name = "osStartTime")]
        public static DateTime OsStartTime
        {
            get
            {
                return Common.Sys.Environment.OsStartTime;
            }
        }

        [DataMember(Name = "cpu1min")]
        public int Cpu1Min
        {
            get
            {
                // Reading this after Dispose goes to a meter that has already been disposed.
                return _cpu1min.Value;
            }
        }

        [DataMember(Name = "cpu5min")]
        public int Cpu5Min
        {
            get
            {
                return _cpu5min.Value;
            }
        }

        [DataMember(Name = "cpu15min")]
        public int Cpu15Min
        {
            get
            {
                return _cpu15min.Value;
            }
        }
    }
}
