using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Sets the computer's time zone from a system time zone id, with the daylight saving rule of
    /// the current year.
    /// </summary>
    internal static class SetSystemTimezoneHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetDynamicTimeZoneInformation(ref DynamicTimeZoneInformation lpTimeZoneInformation);

        /// <exception cref="TimeZoneNotFoundException">No time zone has this id.</exception>
        /// <exception cref="Win32Exception">The time zone was not set.</exception>
        public static void SetTimezone(string timezoneId)
        {
            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
            var dtzi = new DynamicTimeZoneInformation
            {
                Bias = -(int)tz.BaseUtcOffset.TotalMinutes,
                StandardName = tz.StandardName,
                DaylightName = tz.DaylightName,
                TimeZoneKeyName = tz.Id,
                DynamicDaylightTimeDisabled = false
            };

            TimeZoneInfo.AdjustmentRule rule = tz.GetAdjustmentRules()
                .FirstOrDefault(r => r.DateStart <= DateTime.Today && r.DateEnd >= DateTime.Today);
            if (rule != null)
            {
                dtzi.DaylightBias = -(int)rule.DaylightDelta.TotalMinutes;
                dtzi.StandardDate = ToSystemTime(rule.DaylightTransitionEnd);
                dtzi.DaylightDate = ToSystemTime(rule.DaylightTransitionStart);
            }

            if (!SetDynamicTimeZoneInformation(ref dtzi))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// A transition as Windows has it: a floating rule is month, week of the month (5 for the
        /// last) and day of the week, with year 0.
        /// </summary>
        private static SystemTime ToSystemTime(TimeZoneInfo.TransitionTime transition)
        {
            return new SystemTime
            {
                Month = (short)transition.Month,
                Day = (short)(transition.IsFixedDateRule ? transition.Day : transition.Week),
                DayOfWeek = (short)transition.DayOfWeek,
                Hour = (short)transition.TimeOfDay.Hour,
                Minute = (short)transition.TimeOfDay.Minute,
                Second = (short)transition.TimeOfDay.Second
            };
        }
    }
}
