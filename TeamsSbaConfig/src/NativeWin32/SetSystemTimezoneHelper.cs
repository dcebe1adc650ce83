using System;
using WindowsHost;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Stand-in for setting the computer's time zone (SetDynamicTimeZoneInformation): this machine's
    /// zone is not changed; the Windows host's zone is recorded in timezone.json of its state folder
    /// and becomes this service's local zone (TZ), as the service sees the computer's zone.
    /// </summary>
    internal static class SetSystemTimezoneHelper
    {
        /// <exception cref="TimeZoneNotFoundException">No time zone has this id.</exception>
        public static void SetTimezone(string timezoneId)
        {
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
            string ianaId;
            if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out ianaId))
            {
                ianaId = tz.Id;
            }
            HostState.WriteJson(HostState.PathOf("timezone.json"), new { TimeZoneId = tz.Id, tz.DisplayName });
            Environment.SetEnvironmentVariable("TZ", ianaId);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
