using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Restarts the computer at once, closing the running applications.
    /// </summary>
    internal static class RebootMethods
    {
        private const uint SHTDN_REASON_MAJOR_OTHER = 0x00000000;
        private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool InitiateSystemShutdownEx(string lpMachineName, string lpMessage, uint dwTimeout,
            [MarshalAs(UnmanagedType.Bool)] bool bForceAppsClosed, [MarshalAs(UnmanagedType.Bool)] bool bRebootAfterShutdown, uint dwReason);

        /// <exception cref="Win32Exception">The restart was refused.</exception>
        public static void Reboot()
        {
            if (!InitiateSystemShutdownEx(null, null, 0, true, true, SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_FLAG_PLANNED))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
