using System;
using WindowsHost;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Stand-in for setting the computer's clock (SetLocalTime): this machine's clock is not changed;
    /// the Windows host's clock is, in clock.json of its state folder: the local time it was set to
    /// and how many seconds it runs ahead of this machine's.
    /// </summary>
    internal static class SystemTimeMethods
    {
        /// <summary>
        /// Sets the local date and time to dt (its Kind is not looked at).
        /// </summary>
        public static void SetLocalTimeHelper(DateTime dt)
        {
            DateTime now = DateTime.Now;
            HostState.WriteJson(HostState.PathOf("clock.json"), new
            {
                LocalTime = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified),
                SetAt = now,
                OffsetSeconds = (long)Math.Round((dt - now).TotalSeconds)
            });
        }
    }
}
