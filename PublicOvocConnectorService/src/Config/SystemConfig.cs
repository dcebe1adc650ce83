using System.Configuration;

namespace PublicOvocConnectorService.Config
{
    /// <summary>
    /// The "System" section of the exe configuration. The constant strings are the XML attribute
    /// names. The public OVOC values (publicOvocIP, websocketUser, websocketPassword, serialNumber)
    /// are also written by POST api/ovocPublicInfo.
    /// </summary>
    public class SystemConfig : CustomConfigurationSection
    {
        private const string s_listeningUrl = "listeningUrl";
        private const string s_monitorAgentUrl = "monitorAgentUrl";
        private const string s_useTLS = "useTLS";
        private const string s_publicOvocIP = "publicOvocIP";
        private const string s_websocketUser = "websocketUser";
        private const string s_websocketPassword = "websocketPassword";
        private const string s_serialNumber = "serialNumber";
        private const string s_alarmName = "alarmName";

        /// <summary>
        /// Where the REST API listens.
        /// </summary>
        [ConfigurationProperty(s_listeningUrl, IsRequired = false, DefaultValue = "http://+:8867/")]
        public string listeningUrl { get { return (string)this[s_listeningUrl]; } set { this[s_listeningUrl] = value; } }

        /// <summary>
        /// MainAgent's REST API for the local applications, ending with "/api/".
        /// </summary>
        [ConfigurationProperty(s_monitorAgentUrl, IsRequired = false, DefaultValue = "http://localhost:8862/api/")]
        public string monitorAgentUrl { get { return (string)this[s_monitorAgentUrl]; } set { this[s_monitorAgentUrl] = value; } }

        /// <summary>
        /// wss when true, else ws.
        /// </summary>
        [ConfigurationProperty(s_useTLS, IsRequired = false, DefaultValue = true)]
        public bool useTLS { get { return (bool)this[s_useTLS]; } set { this[s_useTLS] = value; } }

        /// <summary>
        /// The public OVOC's address, with ":port" when not the default one; empty means no tunnel.
        /// </summary>
        [ConfigurationProperty(s_publicOvocIP, IsRequired = false, DefaultValue = "")]
        public string publicOvocIP { get { return (string)this[s_publicOvocIP]; } set { this[s_publicOvocIP] = value; } }

        [ConfigurationProperty(s_websocketUser, IsRequired = false, DefaultValue = "")]
        public string websocketUser { get { return (string)this[s_websocketUser]; } set { this[s_websocketUser] = value; } }

        [ConfigurationProperty(s_websocketPassword, IsRequired = false, DefaultValue = "")]
        public string websocketPassword { get { return (string)this[s_websocketPassword]; } set { this[s_websocketPassword] = value; } }

        /// <summary>
        /// The device's serial number, which the public OVOC knows the tunnel by.
        /// </summary>
        [ConfigurationProperty(s_serialNumber, IsRequired = false, DefaultValue = "")]
        public string serialNumber { get { return (string)this[s_serialNumber]; } set { this[s_serialNumber] = value; } }

        /// <summary>
        /// The name of the alarms this service sends.
        /// </summary>
        [ConfigurationProperty(s_alarmName, IsRequired = false, DefaultValue = "PublicOvocConnectorAlarm")]
        public string alarmName { get { return (string)this[s_alarmName]; } set { this[s_alarmName] = value; } }
    }
}
