using System;
using System.IO;
using WindowsHost;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Stand-in for restarting the computer (InitiateSystemShutdownEx, a planned restart that closes
    /// the running applications): this machine is not restarted; the restart the Windows host is
    /// asked for is recorded in restarts.log of its state folder.
    /// </summary>
    internal static class RebootMethods
    {
        public static void Reboot()
        {
            string log = HostState.PathOf("restarts.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.AppendAllText(log, $"{DateTime.Now:o} planned restart, applications closed{Environment.NewLine}");
        }
    }
}
