namespace MainAgent.Model.Rest
{
    /// <summary>
    /// The EMS (SNMP manager) settings of api/emsSettings; stored in the Settings table under the
    /// property names.
    /// </summary>
    public class EmsSettingsModel
    {
        public string EmsAddress { get; set; }
        public int EmsTrapPort { get; set; }
        public int EmsKeepAlivePort { get; set; }
        /// <summary>
        /// "V2" or "V3" (SnmpDefs.Version2Key, SnmpDefs.Version3Key).
        /// </summary>
        public string SnmpProtocol { get; set; }
        public string CommunityRead { get; set; }
        public string CommunityWrite { get; set; }
        public string SecurityName { get; set; }
        public AuthenticationProtocolType? AuthenticationProtocol { get; set; }
        public string AuthenticationKey { get; set; }
        public PrivateProtocolType? PrivateProtocol { get; set; }
        public string PrivateKey { get; set; }
        public bool? ManagedSBC { get; set; }
        public string OvocPublicIp { get; set; }
        public string OvocPublicUser { get; set; }
        public string OvocPublicPassword { get; set; }
    }

    /// <summary>
    /// The e-mail settings of api/smtpSettings. Recips is a comma separated list.
    /// </summary>
    public class SmtpSettingsModel
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Email { get; set; }
        public string Passward { get; set; }
        public bool IsEnabled { get; set; }
        public string Recips { get; set; }
        public string Template { get; set; }
    }

    /// <summary>
    /// The licence pool server the agent reports to (api/licenseManager and its SNMP group).
    /// </summary>
    public class LicenseManagerSettings
    {
        public string LicenseManagerAddress { get; set; }
        public int EmsPort { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Enable { get; set; }
    }

    public class CBSystemInfoSettings
    {
        public string SystemName { get; set; }
        public string Location { get; set; }
    }

    public class CBSbcInfoSettings
    {
        public string SbcUser { get; set; }
        public string SbcPassword { get; set; }
    }

    public class CBAccessSettings
    {
        public string LoginUrl { get; set; }
    }
}
