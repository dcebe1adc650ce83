/*
 * Holds MIB object names and one group name as public static string fields, meant for looking
 * objects up in a MIB by name. The trap parameter names mirror the TrapGlobals fields that
 * SnmpTraps fills, each with its own prefix.
 */
namespace MainAgent.SnmpLayer
{
    /// <summary>
    /// Has only static fields, so callers read the values through the type without creating an
    /// instance.
    /// </summary>
    class VoiceAiDefs
    {
        /// <summary>
        /// Group label. The value is used exactly as written.
        /// </summary>
        public static string GroupName = "SmartTap";

        // voice ai system info Mibs
        public static string SysLocationMib = "acVaStatInfoLocation";
        public static string SysNameMib = "acVaStatInfoName";
        public static string LoginUrlMib = "acVaStatLoginUrl";

        // voice ai traps Mibs
        public static string VaManEnvUnreachableAlarm = "acVAManEnvUnreachableAlarm";
        public static string VaManEnvRestartEvent = "acVAManEnvRestartEvent";
        public static string VaCompPcGenAlarm = "acVACompPcGenAlarm";
        public static string VaCompPcServAlarm = "acVaCompPcServAlarm";
        public static string VaCompSrvAlarm = "acVaCompSrvAlarm";
        public static string VaCompEventViewer = "acVaCompEventViewer";
        public static string VaCompEventLogAlarm = "acVaCompEventLogAlarm";
        public static string VaCompEventViewerDropped = "acVaCompEventViewerDropped";

        // voice ai traps parameters Mibs
        public static string VaTrapGlobalsName = "acVaTrapGlobalsName";
        public static string VaTrapGlobalsTextualDescription = "acVaTrapGlobalsTextualDescription";
        public static string VaTrapGlobalsSource = "acVaTrapGlobalsSource";
        public static string VaTrapGlobalsSeverity = "acVaTrapGlobalsSeverity";
        public static string VaTrapGlobalsUniqID = "acVaTrapGlobalsUniqID";
        public static string VaTrapGlobalsType = "acVaTrapGlobalsType";
        public static string VaTrapGlobalsProbableCause = "acVaTrapGlobalsProbableCause";
        public static string VaTrapGlobalsAdditionalInfo1 = "acVaTrapGlobalsAdditionalInfo1";
        public static string VaTrapGlobalsAdditionalInfo2 = "acVaTrapGlobalsAdditionalInfo2";
        public static string VaTrapGlobalsAdditionalInfo3 = "acVaTrapGlobalsAdditionalInfo3";
        public static string VaTrapGlobalsDateAndTime = "acVaTrapGlobalsDateAndTime";
        public static string VaTrapGlobalsSystemSeverity = "acVaTrapGlobalsSystemSeverity";
        public static string VaTrapGlobalsDeviceName = "acVaTrapGlobalsDeviceName";
        public static string VaTrapGlobalsDeviceInfo = "acVaTrapGlobalsDeviceInfo";
        public static string VaTrapGlobalsDeviceDescription = "acVaTrapGlobalsDeviceDescription";
        public static string VaTrapGlobalsSystemSerialNumber = "acVaTrapGlobalsSystemSerialNumber";

        /// <summary>
        /// A MIB object name for the serial number, separate from the settings key SnmpTraps reads.
        /// </summary>
        public static string SerialNumberMib = "acSysIdSerialNumberString";
    }
}
