namespace Common.Sys
{
    using System;
    using System.IO;

    /// <summary>
    /// Facts about the machine: time since boot, free memory, boot time.
    /// </summary>
    public static class Environment
    {
        /// <summary>Milliseconds since the machine started; never wraps.</summary>
        public static ulong TickCount64 => (ulong)System.Environment.TickCount64;

        /// <summary>When the machine started, in UTC.</summary>
        public static DateTime OsStartTime => DateTime.UtcNow - TimeSpan.FromMilliseconds(System.Environment.TickCount64);

        /// <summary>
        /// Bytes of physical memory available to programs: MemAvailable of /proc/meminfo where there
        /// is one, else what the runtime sees as not in use.
        /// </summary>
        public static long AvailablePhysicalMemory
        {
            get
            {
                try
                {
                    foreach (string line in File.ReadLines("/proc/meminfo"))
                    {
                        // e.g. "MemAvailable:   12345678 kB"
                        if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                        {
                            string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            return long.Parse(parts[1]) * 1024;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                GCMemoryInfo info = GC.GetGCMemoryInfo();
                return info.TotalAvailableMemoryBytes - info.MemoryLoadBytes;
            }
        }
    }
}
