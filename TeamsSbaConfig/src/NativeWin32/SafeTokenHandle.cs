// The project's own handle class for a Windows logon token (LogonUser / CloseHandle). On Linux the
// two DLLs come from the native logon stand-in that stubs/Windows builds.

using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NLog;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Owns a Windows access token from LogonUser and closes it with CloseHandle.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>LOGON32_LOGON_NETWORK: checks the password without caching credentials.</summary>
        private const int LOGON32_LOGON_NETWORK = 3;

        /// <summary>LOGON32_PROVIDER_DEFAULT: the standard logon provider of the system.</summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>Used by the marshaller for the handle LogonUser returns.</summary>
        public SafeTokenHandle()
            : base(true)
        {
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(System.IntPtr handle);

        /// <summary>
        /// Logs the user on and returns the token.
        /// </summary>
        /// <exception cref="Win32Exception">The logon failed (for example 1326, wrong user name or password).</exception>
        public static SafeTokenHandle CreateFromLogonUser(string domain, string userName, string password, int logonType = LOGON32_LOGON_NETWORK)
        {
            SafeTokenHandle token;
            if (!LogonUser(userName, domain, password, logonType, LOGON32_PROVIDER_DEFAULT, out token))
            {
                // The error is read first, before anything else can call into native code.
                int error = Marshal.GetLastWin32Error();
                token?.Dispose();
                log.Debug("LogonUser failed for '{0}\\{1}' (logon type {2}): error {3}", domain, userName, logonType, error);
                throw new Win32Exception(error);
            }
            return token;
        }

        /// <summary>Closes the token.</summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
