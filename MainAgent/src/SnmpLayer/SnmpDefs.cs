using System;
using System.Linq;

namespace MainAgent.SnmpLayer
{
    class SnmpDefs
    {
        public static string CloudBondOID = "1.3.6.1.4.1.5003.8.1.10";
        public static string SysDescrMib = "sysDescr";
        public static string SysName2Mib = "sysName";
        public static string SysLocation2Mib = "sysLocation";
        public static string SysLocationMib;
        public static string SysNameMib;
        public static string LoginUrlMib;
        public static string SysSeverityMib = "acSysStateGWSeverity";
        public static string ManEnvUnreachableAlarm;
        public static string ManEnvRestartEvent;
        public static string CompPcGenAlarm;
        public static string CompPcServAlarm;
        public static string CompSrvAlarm;
        public static string CompEventViewer;
        public static string CompEventLogAlarm;
        public static string CompEventViewerDropped;
        public static string LastSequenceMib = "nlmStatsGlobalNotificationsLogged";
        public static string AlarmTableSizeMib = "nlmConfigGlobalEntryLimit";

        public static string TrapGlobalsName;
        public static string TrapGlobalsTextualDescription;
        public static string TrapGlobalsSource;
        public static string TrapGlobalsSeverity;
        public static string TrapGlobalsUniqID;
        public static string TrapGlobalsType;
        public static string TrapGlobalsProbableCause;
        public static string TrapGlobalsAdditionalInfo1;
        public static string TrapGlobalsAdditionalInfo2;
        public static string TrapGlobalsAdditionalInfo3;
        public static string TrapGlobalsDateAndTime;
        public static string TrapGlobalsSystemSeverity;
        public static string TrapGlobalsDeviceName;
        public static string TrapGlobalsDeviceInfo;
        public static string TrapGlobalsDeviceDescription;
        public static string TrapGlobalsSystemSerialNumber;

        public static string SerialNumberMib;

        public static string LicenseServerPortMib = "acSysLicenseServerPort";
        public static string LicenseServerIpMib = "acSysLicenseServerPrimaryIP";
        public static string LicenseServerUserMib = "acSysLicenseServerUsername";
        public static string LicenseServerPasswordMib = "acSysLicenseServerPassword";
        public static string LicensePoolInfraAlarm = "acLicensePoolInfraAlarm";

        public static string CbCompSrvAlarmText = "Service {0} stopped";
        public static string CbCompPcAlarmText = "{0} performance counter {1} is {2} threshold {3}";
        public static string CbCompEventLogAlarmText = "The event log has errors";

        public static string LicensePoolInfraAlarmTextDevice = "Unable to get device ID from license manager";
        public static string LicensePoolInfraAlarmTextLicense = "Unable to get license from license manager";
        public static string LicensePoolInfraAlarmTextStatus = "Unable to update status in license manager";

        public static string ManEnvUnreachableAlarmText = "Unable to connect to client agent on {0}";
        public static string ManEnvUnreachableAlarmTextAdmin = "Unable to connect to {0} Web Admin";
        public static string ManEnvUnreachableAlarmTextSBC = "Unable to connect to SBC";
        public static string ManEnvUnreachableAlarmTextOvocConnector = "Unable to connect to Public Ovoc Connector";

        public static string CompEventViewerDroppedText = "Events from Event Viewer dropped due to high sent rate";

        public static string ManEnvRestartEventText = "Component {0} restarted";

        public static string SysDescrText = "Product: {0}; SW Version: {1}";

        public static string Version2Key = "V2";
        public static string Version3Key = "V3";

        public static int TrapDataTextMaxLength = 255;
    }
}
