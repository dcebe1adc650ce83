/*
 * Maps one configuration section onto typed properties, one per XML attribute: listening and
 * access URLs, backup schedule and retention, PowerShell runspace limits and port, event
 * suppression and burst protection, polling, keep-alive and refresh intervals, alarm store sizes
 * and related addresses. Every property has IsRequired = false, so an attribute missing from the
 * file yields the DefaultValue in its ConfigurationProperty attribute. Each getter reads the
 * section indexer under the same constant key its attribute names and casts the boxed value to the
 * property type. Each setter writes back under that key.
 */
using System.Configuration;

namespace MainAgent.Config
{
    /// <summary>
    /// The class has no access modifier, so it is internal to this assembly even though its
    /// properties are public. The this[...] indexer that every property uses comes from the
    /// CustomConfigurationSection base.
    /// </summary>
    class SystemConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Each constant is used twice: as the attribute name in ConfigurationProperty and as the
        /// indexer key in the getter and setter, so the two cannot drift apart. Changing a
        /// constant's value changes the attribute name the config file must use, and files that
        /// still use the old name no longer set that property.
        /// </summary>
        const string s_listeningUrlForACS = "listeningUrlForACS";
        const string s_listeningUrlForClientAgents = "listeningUrlForClientAgents";
        const string s_clientAgentAccessPort = "clientAgentAccessPort";
        const string s_adminAccessUrl = "adminAccessUrl";
        const string s_adminAccessAtt = "adminAccessAtt";
        const string s_httpClientMode = "httpClientMode";
        const string s_enableBackup = "enableBackup";
        const string s_backupHours = "backupHours";
        const string s_backupSaveDays = "backupSaveDays";
        const string s_backupConnectionString = "backupConnectionString";
        const string s_minPowerShellRunspaces = "minPowerShellRunspaces";
        const string s_maxPowerShellRunspaces = "maxPowerShellRunspaces";
        const string s_powerShellPort = "powerShellPort";
        const string s_eventSuppressionMode = "eventSuppressionMode";
        const string s_eventSuppressionAgeoutInterval = "eventSuppressionAgeoutInterval";
        const string s_eventSuppressionTime = "eventSuppressionTime";
        const string s_eventSuppressionBufferSize = "eventSuppressionBufferSize";
        const string s_burstProtectionInterval = "burstProtectionInterval";
        const string s_burstProtectionThreshold = "burstProtectionThreshold";
        const string s_burstEventSendAlarmTimeFrame = "burstEventSendAlarmTimeFrame";
        const string s_sbcPollingInterval = "sbcPollingInterval";
        const string s_sbcIgnoreAlarmList = "sbcIgnoreAlarmList";
        const string s_sbcInternalIP = "sbcInternalIP";
        const string s_agentKAInterval = "agentKAInterval";
        const string s_agentRefreshInterval = "agentRefreshInterval";
        const string s_emsKAInterval = "emsKAInterval";
        const string s_adminRefreshInterval = "adminRefreshInterval";
        const string s_localSnmpPort = "localSnmpPort";
        const string s_alarmHistorySize = "alarmHistorySize";
        const string s_activeAlarmSize = "activeAlarmSize";
        const string s_httpLicenseMode = "httpLicenseMode";
        const string s_useEventViewer = "useEventViewer";
        const string s_publicOvocInternalIp = "publicOvocInternalIp";
        const string s_ovocConnectorAccessUrl = "ovocConnectorAccessUrl";
        const string s_ovocGroup = "ovocGroup";

        /// <summary>
        /// The default URLs and the port setting use 8862, 8861, 8863, 8864 and 8867, no two alike.
        /// Only clientAgentAccessPort holds a port as a separate integer, so keeping the ports
        /// apart after overriding any of them is up to whoever edits the file.
        /// </summary>
        [ConfigurationProperty(s_listeningUrlForACS, IsRequired = false, DefaultValue = "http://localhost:8862/")]
        public string listeningUrlForACS { get { return (string)this[s_listeningUrlForACS]; } set { this[s_listeningUrlForACS] = value; } }

        [ConfigurationProperty(s_listeningUrlForClientAgents, IsRequired = false, DefaultValue = "https://+:8861/")]
        public string listeningUrlForClientAgents { get { return (string)this[s_listeningUrlForClientAgents]; } set { this[s_listeningUrlForClientAgents] = value; } }

        /// <summary>
        /// This value is held as an int, so a non-numeric value in the file fails the configuration
        /// system's type conversion instead of reaching callers as text.
        /// </summary>
        [ConfigurationProperty(s_clientAgentAccessPort, IsRequired = false, DefaultValue = 8863)]
        public int clientAgentAccessPort { get { return (int)this[s_clientAgentAccessPort]; } set { this[s_clientAgentAccessPort] = value; } }

        [ConfigurationProperty(s_adminAccessUrl, IsRequired = false, DefaultValue = "http://localhost:8864/api/")]
        public string adminAccessUrl { get { return (string)this[s_adminAccessUrl]; } set { this[s_adminAccessUrl] = value; } }

        [ConfigurationProperty(s_adminAccessAtt, IsRequired = false, DefaultValue = "")]
        public string adminAccessAtt { get { return (string)this[s_adminAccessAtt]; } set { this[s_adminAccessAtt] = value; } }

        /// <summary>
        /// This is a plain string defaulting to https. Nothing in the section limits it to a fixed
        /// set of values, so whatever the file holds is returned as written. The same holds for
        /// httpLicenseMode.
        /// </summary>
        [ConfigurationProperty(s_httpClientMode, IsRequired = false, DefaultValue = "https")]
        public string httpClientMode { get { return (string)this[s_httpClientMode]; } set { this[s_httpClientMode] = value; } }

        /// <summary>
        /// Backups are on unless the file sets this attribute to false.
        /// </summary>
        [ConfigurationProperty(s_enableBackup, IsRequired = false, DefaultValue = true)]
        public bool enableBackup { get { return (bool)this[s_enableBackup]; } set { this[s_enableBackup] = value; } }

        /// <summary>
        /// The default lists two time-of-day values separated by a comma. The section returns the
        /// whole string, so splitting and parsing it happen wherever it is read.
        /// </summary>
        [ConfigurationProperty(s_backupHours, IsRequired = false, DefaultValue = "00:03,12:03")]
        public string backupHours { get { return (string)this[s_backupHours]; } set { this[s_backupHours] = value; } }

        [ConfigurationProperty(s_backupSaveDays, IsRequired = false, DefaultValue = 7)]
        public int backupSaveDays { get { return (int)this[s_backupSaveDays]; } set { this[s_backupSaveDays] = value; } }

        /// <summary>
        /// |DataDirectory| is the ADO.NET substitution token that resolves to the application's
        /// data directory when a connection opens, so the default puts MainAgent.db there instead
        /// of at a fixed path.
        /// </summary>
        [ConfigurationProperty(s_backupConnectionString, IsRequired = false, DefaultValue = "Data Source=|DataDirectory|MainAgent.db")]
        public string backupConnectionString { get { return (string)this[s_backupConnectionString]; } set { this[s_backupConnectionString] = value; } }

        /// <summary>
        /// This is read together with maxPowerShellRunspaces, and the defaults give a range of 1 to
        /// 3. Each is its own attribute, so the file can override either one alone.
        /// </summary>
        [ConfigurationProperty(s_minPowerShellRunspaces, IsRequired = false, DefaultValue = 1)]
        public int minPowerShellRunspaces { get { return (int)this[s_minPowerShellRunspaces]; } set { this[s_minPowerShellRunspaces] = value; } }

        [ConfigurationProperty(s_maxPowerShellRunspaces, IsRequired = false, DefaultValue = 3)]
        public int maxPowerShellRunspaces { get { return (int)this[s_maxPowerShellRunspaces]; } set { this[s_maxPowerShellRunspaces] = value; } }

        /// <summary>
        /// 5985 is the standard WinRM HTTP port that PowerShell remoting listens on by default.
        /// </summary>
        [ConfigurationProperty(s_powerShellPort, IsRequired = false, DefaultValue = 5985)]
        public int powerShellPort { get { return (int)this[s_powerShellPort]; } set { this[s_powerShellPort] = value; } }

        [ConfigurationProperty(s_eventSuppressionMode, IsRequired = false, DefaultValue = 0)]
        public int eventSuppressionMode { get { return (int)this[s_eventSuppressionMode]; } set { this[s_eventSuppressionMode] = value; } }

        /// <summary>
        /// The default is written as 30000.0 so the boxed value is a double. The getter's (double)
        /// cast unboxes, which works only when the stored object is exactly a double, so an int
        /// literal here would fail. The same applies to every double property below (1000.0,
        /// 60000.0, 3.6e+6).
        /// </summary>
        [ConfigurationProperty(s_eventSuppressionAgeoutInterval, IsRequired = false, DefaultValue = 30000.0)]
        public double eventSuppressionAgeoutInterval { get { return (double)this[s_eventSuppressionAgeoutInterval]; } set { this[s_eventSuppressionAgeoutInterval] = value; } }

        [ConfigurationProperty(s_eventSuppressionTime, IsRequired = false, DefaultValue = 300)]
        public int eventSuppressionTime { get { return (int)this[s_eventSuppressionTime]; } set { this[s_eventSuppressionTime] = value; } }

        [ConfigurationProperty(s_eventSuppressionBufferSize, IsRequired = false, DefaultValue = 100)]
        public int eventSuppressionBufferSize { get { return (int)this[s_eventSuppressionBufferSize]; } set { this[s_eventSuppressionBufferSize] = value; } }

        [ConfigurationProperty(s_burstProtectionInterval, IsRequired = false, DefaultValue = 1000.0)]
        public double burstProtectionInterval { get { return (double)this[s_burstProtectionInterval]; } set { this[s_burstProtectionInterval] = value; } }

        [ConfigurationProperty(s_burstProtectionThreshold, IsRequired = false, DefaultValue = 20)]
        public int burstProtectionThreshold { get { return (int)this[s_burstProtectionThreshold]; } set { this[s_burstProtectionThreshold] = value; } }

        [ConfigurationProperty(s_burstEventSendAlarmTimeFrame, IsRequired = false, DefaultValue = 600)]
        public int burstEventSendAlarmTimeFrame { get { return (int)this[s_burstEventSendAlarmTimeFrame]; } set { this[s_burstEventSendAlarmTimeFrame] = value; } }

        [ConfigurationProperty(s_sbcPollingInterval, IsRequired = false, DefaultValue = 60000.0)]
        public double sbcPollingInterval { get { return (double)this[s_sbcPollingInterval]; } set { this[s_sbcPollingInterval] = value; } }

        [ConfigurationProperty(s_sbcIgnoreAlarmList, IsRequired = false, DefaultValue = "")]
        public string sbcIgnoreAlarmList { get { return (string)this[s_sbcIgnoreAlarmList]; } set { this[s_sbcIgnoreAlarmList] = value; } }

        /// <summary>
        /// This is kept as a string and not parsed into an address here, so a malformed value loads
        /// from this section without error.
        /// </summary>
        [ConfigurationProperty(s_sbcInternalIP, IsRequired = false, DefaultValue = "169.254.100.1")]
        public string sbcInternalIP { get { return (string)this[s_sbcInternalIP]; } set { this[s_sbcInternalIP] = value; } }

        /// <summary>
        /// agentKAInterval and emsKAInterval share the default 30000.0 but are separate attributes,
        /// so changing one leaves the other at its own value.
        /// </summary>
        [ConfigurationProperty(s_agentKAInterval, IsRequired = false, DefaultValue = 30000.0)]
        public double agentKAInterval { get { return (double)this[s_agentKAInterval]; } set { this[s_agentKAInterval] = value; } }

        /// <summary>
        /// This is an int with default 1440, unlike the double keep-alive intervals, so it cannot
        /// hold a fraction.
        /// </summary>
        [ConfigurationProperty(s_agentRefreshInterval, IsRequired = false, DefaultValue = 1440)]
        public int agentRefreshInterval { get { return (int)this[s_agentRefreshInterval]; } set { this[s_agentRefreshInterval] = value; } }

        [ConfigurationProperty(s_emsKAInterval, IsRequired = false, DefaultValue = 30000.0)]
        public double emsKAInterval { get { return (double)this[s_emsKAInterval]; } set { this[s_emsKAInterval] = value; } }

        /// <summary>
        /// 3.6e+6 is the double 3,600,000.0 written in exponent form. Being a double literal, it
        /// matches the getter's cast.
        /// </summary>
        [ConfigurationProperty(s_adminRefreshInterval, IsRequired = false, DefaultValue = 3.6e+6)]
        public double adminRefreshInterval { get { return (double)this[s_adminRefreshInterval]; } set { this[s_adminRefreshInterval] = value; } }

        /// <summary>
        /// 161 is the standard SNMP agent port.
        /// </summary>
        [ConfigurationProperty(s_localSnmpPort, IsRequired = false, DefaultValue = 161)]
        public int localSnmpPort { get { return (int)this[s_localSnmpPort]; } set { this[s_localSnmpPort] = value; } }

        /// <summary>
        /// The default history size of 10000 is ten times the default active size of 1000 in the
        /// next property.
        /// </summary>
        [ConfigurationProperty(s_alarmHistorySize, IsRequired = false, DefaultValue = 10000)]
        public int alarmHistorySize { get { return (int)this[s_alarmHistorySize]; } set { this[s_alarmHistorySize] = value; } }

        [ConfigurationProperty(s_activeAlarmSize, IsRequired = false, DefaultValue = 1000)]
        public int activeAlarmSize { get { return (int)this[s_activeAlarmSize]; } set { this[s_activeAlarmSize] = value; } }

        [ConfigurationProperty(s_httpLicenseMode, IsRequired = false, DefaultValue = "https")]
        public string httpLicenseMode { get { return (string)this[s_httpLicenseMode]; } set { this[s_httpLicenseMode] = value; } }

        [ConfigurationProperty(s_useEventViewer, IsRequired = false, DefaultValue = false)]
        public bool useEventViewer { get { return (bool)this[s_useEventViewer]; } set { this[s_useEventViewer] = value; } }

        [ConfigurationProperty(s_publicOvocInternalIp, IsRequired = false, DefaultValue = "169.254.0.1")]
        public string publicOvocInternalIp { get { return (string)this[s_publicOvocInternalIp]; } set { this[s_publicOvocInternalIp] = value; } }

        [ConfigurationProperty(s_ovocConnectorAccessUrl, IsRequired = false, DefaultValue = "http://localhost:8867/api/")]
        public string ovocConnectorAccessUrl { get { return (string)this[s_ovocConnectorAccessUrl]; } set { this[s_ovocConnectorAccessUrl] = value; } }

        [ConfigurationProperty(s_ovocGroup, IsRequired = false, DefaultValue = "Generic App")]
        public string ovocGroup { get { return (string)this[s_ovocGroup]; } set { this[s_ovocGroup] = value; } }
    }
}
