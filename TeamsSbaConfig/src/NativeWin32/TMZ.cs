using System;
using System.Linq;
using System.Runtime.InteropServices;
using static TeamsSbaConfig.Common.MiscOps;
using System.Security;

namespace TeamsSbaConfig.NativeWin32
{
    /// <summary>
    /// Native layout of eight 16-bit fields; the field order must not change because it is
    /// marshalled by position.
    /// </summary>
    internal struct SystemTime
    {
        [MarshalAs(UnmanagedType.U2)]
        public short Year;
        [MarshalAs(UnmanagedType.U2)]
        public short Month;
        [MarshalAs(UnmanagedType.U2)]
        public short DayOfWeek;
        [MarshalAs(UnmanagedType.U2)]
        public short Day;
        [MarshalAs(UnmanagedType.U2)]
        public short Hour;
        [MarshalAs(UnmanagedType.U2)]
        public short Minute;
        [MarshalAs(UnmanagedType.U2)]
        public short Second;
        [MarshalAs(UnmanagedType.U2)]
        public short Milliseconds;
    }

    /// <summary>
    /// Sequential Unicode layout; the field order and the SizeConst values must match the native
    /// structure, or every later field is read at the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DynamicTimeZoneInformation
    {
        
        /// <summary>
        /// Offset in minutes from local time to UTC; StandardBias or DaylightBias is added to it.
        /// </summary>
        public int Bias;
    /// <summary>
    /// A null-terminated string associated with Standard time on this operating system. For example, "Pacific Standard Time".
    /// This string can be empty.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] 
    public string StandardName;
    /// <summary>
    /// A SystemTime structure that contains a date and local time when the transition from daylight saving time to standard time occurs on this operating system.
    /// If the time zone does not support daylight saving time or if the caller needs to disable daylight saving time,
    /// the wMonth member in the SystemTime structure must be zero.
    /// If this date is specified, the DaylightDate value in the SystemTime structure must also be specified.
    /// Otherwise, the system assumes the time zone data is invalid and no changes will be applied.
    /// </summary>
    public SystemTime StandardDate;
    /// <summary>
    /// The bias value to be used during local time translations that occur during standard time.
    /// This value is added to the value of the Bias member to form the bias used during standard time.
    /// In most time zones, the value of this member is zero.
    /// </summary>
    
    public int StandardBias;
    /// <summary>
    /// A null-terminated string associated with Daylight saving time on this operating system. For example, "Pacific Daylight Time".
    /// This string can be empty.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string DaylightName;
    /// <summary>
    /// A SystemTime structure that contains a date and local time when the transition from standard time to daylight saving time occurs on this operating system.
    /// If the time zone does not support daylight saving time or if the caller needs to disable daylight saving time,
    /// the wMonth member in the SystemTime structure must be zero.
    /// If this date is specified, the StandardDate value in the SystemTime structure must also be specified.
    /// Otherwise, the system assumes the time zone data is invalid and no changes will be applied.
    /// </summary>
    public SystemTime DaylightDate;
    /// <summary>
    /// The bias value to be used during local time translations that occur during daylight saving time.
    /// This value is added to the value of the Bias member to form the bias used during daylight saving time.
    /// In most time zones, the value of this member is -60.
    /// </summary>
    
    public int DaylightBias;
    /// <summary>
    /// The time zone identifier.
    /// This member can be one of the values retrieved from the following registry key:
    /// HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Time Zones. This key contains one subkey for each time zone.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string TimeZoneKeyName;
    /// <summary>
    /// If FALSE, dynamic daylight time adjustments are enabled.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool DynamicDaylightTimeDisabled;

    }

    /// <summary>
    /// Same layout as the first seven fields of DynamicTimeZoneInformation, without the key name
    /// and the dynamic daylight flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TimeZoneInformation
    {
        [MarshalAs(UnmanagedType.I4)]
        public int Bias;
        /// <summary>
        /// SizeConst 32 counts UTF-16 characters, including the terminating null, so at most 31
        /// characters fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string StandardName;
        public SystemTime StandardDate;
        [MarshalAs(UnmanagedType.I4)]
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DaylightName;
        public SystemTime DaylightDate;
        [MarshalAs(UnmanagedType.I4)]
        public int DaylightBias;
    }
}
