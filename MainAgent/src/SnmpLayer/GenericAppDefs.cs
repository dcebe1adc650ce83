namespace MainAgent.SnmpLayer
{
    class GenericAppDefs
    {
        public static string GroupName = "Generic App";
        public static string SysLocationMib = "acGaStatInfoLocation";
        public static string SysNameMib = "acGaStatInfoName";
        public static string LoginUrlMib = "acGaStatLoginUrl";

        public static string GaManEnvUnreachableAlarm = "acGaManEnvUnreachableAlarm";
        public static string GaManEnvRestartEvent = "acGaManEnvRestartEvent";
        public static string GaCompPcGenAlarm = "acGaCompPcGenAlarm";
        public static string GaCompPcServAlarm = "acGaCompPcServAlarm";
        public static string GaCompSrvAlarm = "acGaCompSrvAlarm";
        public static string GaCompEventViewer = "acGaCompEventViewer";
        public static string GaCompEventLogAlarm = "acGaCompEventLogAlarm";
        public static string GaCompEventViewerDropped = "acGaCompEventViewerDropped";

        public static string GaTrapGlobalsName = "acGaTrapGlobalsName";
        public static string GaTrapGlobalsTextualDescription = "acGaTrapGlobalsTextualDescription";
        public static string GaTrapGlobalsSource = "acGaTrapGlobalsSource";
        public static string GaTrapGlobalsSeverity = "acGaTrapGlobalsSeverity";
        public static string GaTrapGlobalsUniqID = "acGaTrapGlobalsUniqID";
        public static string GaTrapGlobalsType = "acGaTrapGlobalsType";
        public static string GaTrapGlobalsProbableCause = "acGaTrapGlobalsProbableCause";
        public static string GaTrapGlobalsAdditionalInfo1 = "acGaTrapGlobalsAdditionalInfo1";
        public static string GaTrapGlobalsAdditionalInfo2 = "acGaTrapGlobalsAdditionalInfo2";
        public static string GaTrapGlobalsAdditionalInfo3 = "acGaTrapGlobalsAdditionalInfo3";
        public static string GaTrapGlobalsDateAndTime = "acGaTrapGlobalsDateAndTime";
        public static string GaTrapGlobalsSystemSeverity = "acGaTrapGlobalsSystemSeverity";
        public static string GaTrapGlobalsDeviceName = "acGaTrapGlobalsDeviceName";
        public static string GaTrapGlobalsDeviceInfo = "acGaTrapGlobalsDeviceInfo";
        public static string GaTrapGlobalsDeviceDescription = "acGaTrapGlobalsDeviceDescription";
        public static string GaTrapGlobalsSystemSerialNumber = "acGaTrapGlobalsSystemSerialNumber";

        public static string SerialNumberMib = "acSysIdSerialNumberString";
    }
}
