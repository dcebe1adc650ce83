// Stand-in for Microsoft.VisualBasic.Devices.ComputerInfo (Windows memory and OS information): reports
// this machine's memory from /proc/meminfo and its operating system name and version.

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public ulong TotalPhysicalMemory
        {
            get { return MemInfo("MemTotal:") ?? (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; }
        }

        public ulong AvailablePhysicalMemory
        {
            get
            {
                GCMemoryInfo info = GC.GetGCMemoryInfo();
                return MemInfo("MemAvailable:") ?? (ulong)Math.Max(0, info.TotalAvailableMemoryBytes - info.MemoryLoadBytes);
            }
        }

        public string OSFullName
        {
            get
            {
                string prettyName = ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
                return prettyName != null ? prettyName.Substring("PRETTY_NAME=".Length).Trim('"') : RuntimeInformation.OSDescription;
            }
        }

        public string OSVersion
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        private static ulong? MemInfo(string key)
        {
            string line = ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
            ulong kilobytes;
            if (line != null && ulong.TryParse(line.Substring(key.Length).Trim().Split(' ')[0], out kilobytes))
            {
                return kilobytes * 1024;
            }
            return null;
        }

        private static string[] ReadLines(string path)
        {
            try
            {
                return File.ReadAllLines(path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }
    }
}
