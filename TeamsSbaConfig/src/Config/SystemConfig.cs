/*
 * Defines the application's system-level settings as a configuration section. These include the
 * listening URL, token lifetimes, the syslog target, internal private network addressing, the
 * logon type, certificate options, service URLs and folders. Each property is bound to an
 * attribute whose name is held in a private constant, reads and writes through the base indexer,
 * and falls back to its declared default when the attribute is absent, since none is required.
 * Integer validators bound the port, timer interval and VLAN id. Callback validators send values
 * to the two static methods at the end, which reject non-IPv4 addresses and unlisted logon types.
 */
using System;
using System.Net;
using System.Configuration;
using System.Net.Sockets;

namespace TeamsSbaConfig.Config
{
    internal class SystemConfig : CustomConfigurationSection

    {
        /// <summary>
        /// Each name constant is used twice, as the attribute name in ConfigurationProperty and as
        /// the indexer key in the accessors, so changing one changes the attribute name the config
        /// file must use.
        /// </summary>
        private const string s_listeningUrl = "listeningUrl";
        private const string s_accessTokenExpiryMinutes = "accessTokenExpiryMinutes";
        private const string s_refreshTokenExpiryMinutes = "refreshTokenExpiryMinutes";
        private const string s_syslogEnabled = "syslogEnabled";
        private const string s_syslogServer = "syslogServer";
        private const string s_syslogPort = "syslogPort";
        private const string s_teamsSbaServiceCheckTimerIntSec = "teamsSbaServiceCheckTimerIntSec";
        private const string s_internalPrivateAddress = "internalPrivateAddress";
        private const string s_internalPrivateNetMask = "internalPrivateNetMask";
        private const string s_internalPrivateVlanId = "internalPrivateVlanId";
        private const string s_internalPrivatePingAddress = "internalPrivatePingAddress";
        private const string s_disableExternalTeam = "disableExternalTeam";
        private const string s_logonType = "logonType";
        private const string s_selfsignedCertThumbprint = "selfsignedCertThumbprint";
        private const string s_useCertWhiteList = "useCertWhiteList";
        private const string s_teamsSbaServiceUrl = "teamsSbaServiceUrl";
        private const string s_teamsSbaServiceSecureUrl = "teamsSbaServiceSecureUrl";
        private const string s_sourcesFolder = "sourcesFolder";
        private const string s_proConnectConfigDir = "proConnectConfigDir";

        [ConfigurationProperty(s_listeningUrl, IsRequired = false, DefaultValue = "http://127.0.0.1:7777/")]
        public string listeningUrl
        {
            get { return (string)this[s_listeningUrl]; }
            set { this[s_listeningUrl] = value; }
        }

        /// <summary>
        /// Access tokens default to 10 minutes, far shorter than the refresh token default below.
        /// </summary>
        [ConfigurationProperty(s_accessTokenExpiryMinutes, IsRequired = false, DefaultValue = 10)]
        public int accessTokenExpiryMinutes
        {
            get { return (int)this[s_accessTokenExpiryMinutes]; }
            set { this[s_accessTokenExpiryMinutes] = value; }
        }

        /// <summary>
        /// The default of 10080 minutes is 7 × 24 × 60, that is one week.
        /// </summary>
        [ConfigurationProperty(s_refreshTokenExpiryMinutes, IsRequired = false, DefaultValue = 10080)]
        public int refreshTokenExpiryMinutes
        {
            get { return (int)this[s_refreshTokenExpiryMinutes]; }
            set { this[s_refreshTokenExpiryMinutes] = value; }
        }

        [ConfigurationProperty(s_syslogEnabled, IsRequired = false, DefaultValue = false)]
        public bool syslogEnabled
        {
            get { return (bool)this[s_syslogEnabled]; }
            set { this[s_syslogEnabled] = value; }
        }

        /// <summary>
        /// The server must be an IPv4 literal: a host name fails parsing in ValidIp4Address, so it
        /// cannot be given by name.
        /// </summary>
        [ConfigurationProperty(s_syslogServer, IsRequired = false, DefaultValue = "127.0.0.1")]
        [CallbackValidator(Type = typeof(SystemConfig), CallbackMethodName = "ValidIp4Address")]
        public string syslogServer
        {
            get { return (string)this[s_syslogServer]; }
            set { this[s_syslogServer] = value; }
        }

        /// <summary>
        /// With ExcludeRange = false the inclusive range is the valid one, so 0 is rejected while
        /// 1, 65535 and the default 514 pass.
        /// </summary>
        [ConfigurationProperty(s_syslogPort, IsRequired = false, DefaultValue = 514)]
        [IntegerValidator(MinValue = 1, MaxValue = 65535, ExcludeRange = false)]
        public int syslogPort
        {
            get { return (int)this[s_syslogPort]; }
            set { this[s_syslogPort] = value; }
        }


        /// <summary>
        /// The interval is in seconds, from 10 up to 86400 (24 × 3600, one day); the default 120 is
        /// two minutes.
        /// </summary>
        [ConfigurationProperty(s_teamsSbaServiceCheckTimerIntSec, IsRequired = false, DefaultValue = 120)]
        [IntegerValidator(MinValue = 10, MaxValue = 86400, ExcludeRange = false)]
        public int teamsSbaServiceCheckTimerIntSec
        {
            get { return (int)this[s_teamsSbaServiceCheckTimerIntSec]; }
            set { this[s_teamsSbaServiceCheckTimerIntSec] = value; }
        }


        [ConfigurationProperty(s_internalPrivateAddress, IsRequired = false, DefaultValue = "169.254.100.2")]
        [CallbackValidator(Type = typeof(SystemConfig), CallbackMethodName = "ValidIp4Address")]
        public string internalPrivateAddress
        {
            get { return (string)this[s_internalPrivateAddress]; }
            set { this[s_internalPrivateAddress] = value; }
        }

        [ConfigurationProperty(s_internalPrivateNetMask, IsRequired = false, DefaultValue = "255.255.255.0")]
        [CallbackValidator(Type = typeof(SystemConfig), CallbackMethodName = "ValidIp4Address")]
        public string internalPrivateNetMask
        {
            get { return (string)this[s_internalPrivateNetMask]; }
            set { this[s_internalPrivateNetMask] = value; }
        }

        /// <summary>
        /// Accepted values run from 0 to 4096 inclusive; the default 4021 lies inside that range.
        /// </summary>
        [ConfigurationProperty(s_internalPrivateVlanId, IsRequired = false, DefaultValue = 4021)]
        [IntegerValidator(MinValue = 0, MaxValue = 4096, ExcludeRange = false)]
        public int internalPrivateVlanId
        {
            get { return (int)this[s_internalPrivateVlanId]; }
            set { this[s_internalPrivateVlanId] = value; }
        }

        [ConfigurationProperty(s_internalPrivatePingAddress, IsRequired = false, DefaultValue = "169.254.100.1")]
        [CallbackValidator(Type = typeof(SystemConfig), CallbackMethodName = "ValidIp4Address")]
        public string internalPrivatePingAddress
        {
            get { return (string)this[s_internalPrivatePingAddress]; }
            set { this[s_internalPrivatePingAddress] = value; }
        }

        [ConfigurationProperty(s_disableExternalTeam, IsRequired = false, DefaultValue = false)]
        public bool disableExternalTeam
        {
            get { return (bool)this[s_disableExternalTeam]; }
            set { this[s_disableExternalTeam] = value; }
        }

        /// <summary>
        /// The default 4 is one of the values ValidLogonType accepts, so an absent attribute passes
        /// the check.
        /// </summary>
        [ConfigurationProperty(s_logonType, IsRequired = false, DefaultValue = 4)]
        [CallbackValidator(Type = typeof(SystemConfig), CallbackMethodName = "ValidLogonType")]
        public int logonType
        {
            get { return (int)this[s_logonType]; }
            set { this[s_logonType] = value; }
        }

        /// <summary>
        /// Defaults to empty and has no validator, so any string is accepted as it stands.
        /// </summary>
        [ConfigurationProperty(s_selfsignedCertThumbprint, IsRequired = false, DefaultValue = "")]
        public string selfsignedCertThumbprint
        {
            get { return (string)this[s_selfsignedCertThumbprint]; }
            set { this[s_selfsignedCertThumbprint] = value; }
        }

        [ConfigurationProperty(s_useCertWhiteList, IsRequired = false, DefaultValue = true)]
        public bool useCertWhiteList
        {
            get { return (bool)this[s_useCertWhiteList]; }
            set { this[s_useCertWhiteList] = value; }
        }

        /// <summary>
        /// The Teams SBA service's REST API on this computer: plain, and with mutual TLS.
        /// </summary>
        [ConfigurationProperty(s_teamsSbaServiceUrl, IsRequired = false, DefaultValue = "http://localhost:8081/")]
        public string teamsSbaServiceUrl
        {
            get { return (string)this[s_teamsSbaServiceUrl]; }
            set { this[s_teamsSbaServiceUrl] = value; }
        }

        [ConfigurationProperty(s_teamsSbaServiceSecureUrl, IsRequired = false, DefaultValue = "https://localhost:8443/")]
        public string teamsSbaServiceSecureUrl
        {
            get { return (string)this[s_teamsSbaServiceSecureUrl]; }
            set { this[s_teamsSbaServiceSecureUrl] = value; }
        }

        /// <summary>
        /// The setup sources: SQL Server setup, and the setup packages in its Setup folder.
        /// </summary>
        [ConfigurationProperty(s_sourcesFolder, IsRequired = false, DefaultValue = @"C:\sources")]
        public string sourcesFolder
        {
            get { return (string)this[s_sourcesFolder]; }
            set { this[s_sourcesFolder] = value; }
        }

        /// <summary>
        /// Where the external IP configuration file (sba.info) is looked for first.
        /// </summary>
        [ConfigurationProperty(s_proConnectConfigDir, IsRequired = false, DefaultValue = @"D:\ProConnect\Task")]
        public string proConnectConfigDir
        {
            get { return (string)this[s_proConnectConfigDir]; }
            set { this[s_proConnectConfigDir] = value; }
        }

        public static void ValidIp4Address(object arg)
        {
            IPAddress myipaddr = IPAddress.Parse(arg.ToString());
            if (myipaddr.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException("value is not an IP4 address");
        }

        /// <summary>
        /// Unboxes the argument as int, so it suits only int-typed properties. Exactly 2, 3, 4, 5,
        /// 7, 8 and 9 pass; any other value, such as 1 or 6, throws ArgumentException listing the
        /// accepted ones.
        /// </summary>
        public static void ValidLogonType(object arg)
        {
            int lt = (int)arg;

            if ((lt == 2) || (lt == 3) || (lt == 4) || (lt == 5) || (lt == 7) || (lt == 8) || (lt == 9))
                return;
            throw new ArgumentException("Valid logonType values are 2, 3, 4, 5, 7, 8, 9");
        }


    }
}
