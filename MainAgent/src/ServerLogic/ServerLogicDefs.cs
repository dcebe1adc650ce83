/*
 * Fixed names shared across the server logic: the setup file path and XPath expressions for
 * reading it, installation type strings, config file names, timing values and URL format
 * templates. All fields are public or internal static and not readonly, so any code in the
 * assembly can reassign them at run time. The admin and Ovoc connector keys are fqdn strings that
 * events and topology lookups use in place of real component fqdns.
 */
namespace MainAgent.ServerLogic
{
    internal class ServerLogicDefs
    {
        public static string SetupFilePath = "C:\\acs\\installtmp\\configuration.xml";

        /// <summary>
        /// XPath expressions against the root Configuration element of the setup file; the BPA
        /// credentials below sit under a different element path.
        /// </summary>
        public static string DomainXpath = "/Configuration/Domain__Information/Domain_FQDN";
        public static string UsernameXpath = "/Configuration/Credentials/Username";
        public static string PasswordXpath = "/Configuration/Credentials/Password";

        public static string Attribute_Type = "type";
        public static string Attribute_Hardware = "hardware";
        public static string Attribute_Plain = "plain";
        public static string TypeBPA = "Branch_Pool_Appliance";
        public static string TypeUmp = "Management Pack Edition";
        public static string TypeVA = "VirtualEdition";
        public static string TypeStandlone = "Standalone";

        public static string UsernameXpathBPA = "/Configuration/Domain__Credentials/UserName";
        public static string PasswordXpathBPA = "/Configuration/Domain__Credentials/PassWord";

        public static string ServersXpath = "/Configuration/Servers";
        public static string SystemNameXpath = "/Configuration/SystemName";
       
        public static string ConfigFolder = "Config";
        public static string AlarmsConfigFileName = "AlarmsDefs.json";
        public static string AlarmsInfoFileName = "AlarmsInfo.csv";

        internal static string EmailTemplateFileName = "EmailTemplate_AIM.json";
        internal static string AlarmsConfigErrFileName = "AlarmsParsingError.csv";
        internal static string EventViewerConfigFileName = "EventViewer.json";

        public static int NumOfAlarmInfoFields = 3;

        public static int waitBeforeGetAlarmsSecs = 60;

        public static int DeleteFileAfterHours = 24;
        /// <summary>
        /// In milliseconds: 1000 × 60 × 60 = 3,600,000, which is one hour.
        /// </summary>
        public static double CleanDirsScanInterval = 1000 * 60 * 60; //1 hour

        /// <summary>
        /// In milliseconds: 1000 × 60 = 60,000, which is one minute.
        /// </summary>
        public static double TimerRefreshOnError = 1000 * 60; //1 minute


        public static string UrlRequestForPing = "{0}://{1}:{2}/api/status/ping/";
        public static string UrlRequestForEventLogs = "{0}://{1}:{2}/api/alarms/eventLogs/";
        public static string UrlRequestForServices = "{0}://{1}:{2}/api/alarms/services/";
        public static string UrlRequestForPerformanceCounters = "{0}://{1}:{2}/api/alarms/performanceCounters/";
        public static string UrlRequestForSystemInfo = "{0}://{1}:{2}/api/systemInfo/";
        public static string UrlRequestForGeneralAlarms = "{0}://{1}:{2}/api/alarms/general/";
        public static string UrlRequestForSetCertWhiteList = "{0}://{1}:{2}/api/certWhiteList/";
        public static string UrlRequestForWindowsServiceStatus = "{0}://{1}:{2}/api/windowServiceStatus/";

        //Admin handler
        public static string AdminFqdn = "Admin";
        /// <summary>
        /// Admin templates put {0} directly before the resource name, so {0} must already end with
        /// any separator. {1} is appended straight after the name.
        /// </summary>
        public static string UrlRequestForAdminInfo = "{0}adminInfo{1}";
        public static string UrlRequestForAdminAlarm = "{0}activeAlarms{1}";
        public static string UrlRequestForAdminCertWhiteList = "{0}certWhiteList{1}";

        //Ovoc connector
        public static string OvocConnectorFqdn = "PublicOvocConnector";
        /// <summary>
        /// Ovoc templates take a single prefix and, unlike the component URLs, have no trailing
        /// slash.
        /// </summary>
        public static string UrlRequestForOvocConnectorAlarm = "{0}alarms";
        public static string UrlRequestForOvocConnectorInfo = "{0}ovocPublicInfo";
        public static string UrlRequestForOvocConnectorPing = "{0}status/ping";
        public static string UrlRequestForOvocConnectorAssignedIp = "{0}status/assignedIp";




    }
}
