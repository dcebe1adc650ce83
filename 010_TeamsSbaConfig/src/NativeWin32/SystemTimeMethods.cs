using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Sets the computer's clock.
    /// </summary>
    internal static class SystemTimeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetLocalTime(ref SystemTime lpSystemTime);

        /// <summary>
        /// Sets the local date and time to dt (its Kind is not looked at).
        /// </summary>
        /// <exception cref="Win32Exception">The clock was not set.</exception>
        public static void SetLocalTimeHelper(DateTime dt)
        {
            var st = new SystemTime
            {
                Year = (short)dt.Year,
                Month = (short)dt.Month,
                DayOfWeek = (short)dt.DayOfWeek,
                Day = (short)dt.Day,
                Hour = (short)dt.Hour,
                Minute = (short)dt.Minute,
                Second = (short)dt.Second,
                Milliseconds = (short)dt.Millisecond
            };
            if (!SetLocalTime(ref st))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
