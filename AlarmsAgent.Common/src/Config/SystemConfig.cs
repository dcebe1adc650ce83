/*
 * Declares the settings of the configuration section that AppConfig loads as `System`. Each
 * setting is stored in the ConfigurationSection property bag under an attribute name taken from
 * the constants below. Every property is optional and falls back to its attribute's DefaultValue,
 * so an empty section still yields values. Reads and writes go through the base indexer, so the
 * reflection helpers in CustomConfigurationSection can set these properties by name.
 */
using System.Configuration;

namespace AlarmsAgent.Common.Config
{
    public class SystemConfig : CustomConfigurationSection
    {
        private const string s_nlogNetworkLayout = "nlogNetworkLayout";

        private const string c_webServiceBaseUrl = "webServiceBaseUrl";
        private const string c_eventLogsInitCheckTimerMinutesInterval = "eventLogsInitCheckTimerMinutesInterval";
        private const string c_managerRestBaseUrl = "managerRestBaseUrl";
        private const string c_serverType = "serverType";
        private const string c_restClientTimeoutMiliseconds = "restClientTimeoutMiliseconds";
        private const string c_waitBetweenSysInfoRequestsMiliseconds = "waitBetweenSysInfoRequestsMiliseconds";

        private const string s_ultraCheckInterval = "ultraCheckInterval";
        private const string s_lowCheckInterval = "lowCheckInterval";

        [ConfigurationProperty(s_nlogNetworkLayout,
               IsRequired = false,
               DefaultValue = "${longdate} ${level} ${message} ${exception:format=Message}${newline}")]
        public string nlogNetworkLayout
        {
            // Uses ToString rather than a cast, unlike the other string properties. The default
            // NLog layout string is kept verbatim.
            get { return base[s_nlogNetworkLayout].ToString(); }
            set { base[s_nlogNetworkLayout] = value; }
        }

        [ConfigurationProperty(c_webServiceBaseUrl, IsRequired = false, DefaultValue = "https://+:8863/")] 
        public string WebServiceBaseUrl
        {
            get {  return (string)base[c_webServiceBaseUrl]; }
            set { base[c_webServiceBaseUrl] = value; }
        }

        /// <summary>
        /// The validator also runs when the section is loaded, so a file value outside its range
        /// fails in Refresh. CustomConfigurationSection registers the same validator for Validate.
        /// </summary>
        [ConfigurationProperty(c_eventLogsInitCheckTimerMinutesInterval, IsRequired = false, DefaultValue = 720)]
        [IntegerValidator(MinValue = 1, MaxValue = 10080)] // 1 minute - 1 week
        public int EventLogsInitCheckTimerMinutesInterval 
        {
            get { return (int)base[c_eventLogsInitCheckTimerMinutesInterval]; }
            set { base[c_eventLogsInitCheckTimerMinutesInterval] = value; }
        }

        /// <summary>
        /// The empty-string default means a missing attribute yields "" rather than null.
        /// </summary>
        [ConfigurationProperty(c_managerRestBaseUrl, IsRequired = false, DefaultValue="")] 
        public string ManagerRestBaseUrl
        {
            get { return (string)base[c_managerRestBaseUrl]; }
            set { base[c_managerRestBaseUrl] = value; }
        }

        [ConfigurationProperty(c_serverType, IsRequired = false, DefaultValue = "")]
        public string ServerType
        {
            get { return (string)base[c_serverType]; }
            set { base[c_serverType] = value; }
        }


        /// <summary>
        /// The XML attribute name is the constant's string, not the property name; for example,
        /// RestClientTimeoutMiliseconds is read from `restClientTimeoutMiliseconds`. The int
        /// settings other than EventLogsInitCheckTimerMinutesInterval have no validator, so any int
        /// in the file is accepted, including zero or negative values.
        /// </summary>
        [ConfigurationProperty(c_restClientTimeoutMiliseconds, IsRequired = false, DefaultValue = 20000)]
        public int RestClientTimeoutMiliseconds
        {
            get { return (int)base[c_restClientTimeoutMiliseconds]; }
            set { base[c_restClientTimeoutMiliseconds] = value; }
        }


        [ConfigurationProperty(c_waitBetweenSysInfoRequestsMiliseconds, IsRequired = false, DefaultValue = 120000)]
        public int WaitBetweenSysInfoRequestsMiliseconds
        {
            get { return (int)base[c_waitBetweenSysInfoRequestsMiliseconds]; }
            set { base[c_waitBetweenSysInfoRequestsMiliseconds] = value; }
        }

        [ConfigurationProperty(s_ultraCheckInterval, IsRequired = false, DefaultValue = 300)]
        public int ultraCheckInterval
        {
            get { return (int)base[s_ultraCheckInterval]; }
            set { base[s_ultraCheckInterval] = value; }
        }

        [ConfigurationProperty(s_lowCheckInterval, IsRequired = false, DefaultValue = 43200)]
        public int lowCheckInterval
        {
            get { return (int)base[s_lowCheckInterval]; }
            set { base[s_lowCheckInterval] = value; }
        }
    }
}
