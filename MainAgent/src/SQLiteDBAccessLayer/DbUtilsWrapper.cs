using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using MainAgent.SnmpLayer;
using NLog;
using RestModel.Model;
using System;
using System.Linq;

namespace MainAgent.SQLiteDBAccessLayer
{
    /// <summary>
    /// Settings and component operations built on the DB: a setting is saved by name (updated or
    /// added), the settings groups are read back as their REST models, and a component's system
    /// information is written to its row.
    /// </summary>
    public class DbUtilsWrapper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public static int SaveSetting(string name, string value, SettingType type)
        {
            try
            {
                using (var db = new MainAgentDbContext())
                {
                    Settings setting = db.Settings.FirstOrDefault(s => s.name == name);
                    if (setting == null)
                    {
                        db.Settings.Add(new Settings { name = name, value = value, type = type });
                    }
                    else
                    {
                        setting.value = value;
                        setting.type = type;
                    }
                    db.SaveChanges();
                }
                log.Debug("DbUtilsWrapper: setting '{0}' saved", name);
                return ErrorCodes.Success;
            }
            catch (Exception ex)
            {
                log.Error(ex, "DbUtilsWrapper: Failed to save setting '{0}'", name);
                return ErrorCodes.DBFailure;
            }
        }

        public static int AddComponent(SystemComponents component)
        {
            return DBUtils.AddSystemComponent(component);
        }

        public static int RemoveComponent(string fqdn)
        {
            return DBUtils.RemoveSystemComponent(fqdn);
        }

        /// <summary>
        /// Writes the first IP address, OS version and up time of the component named by
        /// MachineFqdn (and its serial number when given), then refreshes the topology cache and
        /// its SNMP row.
        /// </summary>
        public static int UpdateComponentInfo(SystemInformation info, string serialNumber)
        {
            SystemComponents component = DBUtils.GetComponentByFqdn(info.MachineFqdn) ?? DBUtils.GetComponentByFqdn(info.MachineFqdn.ToUpper());
            if (component == null)
            {
                log.Warn("DbUtilsWrapper: component '{0}' not found", info.MachineFqdn);
                return ErrorCodes.NotFound;
            }

            if (info.IpAddresses != null && info.IpAddresses.Count > 0)
            {
                component.ip_address = info.IpAddresses[0];
            }
            component.comp_version = info.OsVersion;
            component.up_time = info.UpTime;
            if (serialNumber != null)
            {
                component.serial_num = serialNumber;
            }

            int result = DBUtils.UpdateComponent(component);
            TopologyHandler.Instance.LoadComponentsFromDB();
            SnmpEngine.Instance.UpdateTopologyRow(component);
            return result;
        }

        /// <summary>
        /// Null when no SMTP host was saved yet.
        /// </summary>
        public static SmtpSettingsModel GetSmtpSettings()
        {
            string host = DBUtils.GetSettingByName("SmtpHost");
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }

            int.TryParse(DBUtils.GetSettingByName("SmtpPort"), out int port);
            bool.TryParse(DBUtils.GetSettingByName("SmtpEnabled"), out bool isEnabled);
            return new SmtpSettingsModel
            {
                Host = host,
                Port = port,
                Email = DBUtils.GetSettingByName("SmtpEmail"),
                Passward = DBUtils.GetSettingByName("SmtpPassword"),
                IsEnabled = isEnabled,
                Recips = DBUtils.GetSettingByName("SmtpRecips"),
                Template = DBUtils.GetSettingByName("SmtpTemplate")
            };
        }

        /// <summary>
        /// Null when no EMS address was saved yet.
        /// </summary>
        public static EmsSettingsModel GetSnmpSettings()
        {
            string emsAddress = DBUtils.GetSettingByName("EmsAddress");
            if (string.IsNullOrEmpty(emsAddress))
            {
                return null;
            }

            EmsSettingsModel settings = new EmsSettingsModel
            {
                EmsAddress = emsAddress,
                SnmpProtocol = DBUtils.GetSettingByName("SnmpProtocol"),
                CommunityRead = DBUtils.GetSettingByName("CommunityRead"),
                CommunityWrite = DBUtils.GetSettingByName("CommunityWrite"),
                SecurityName = DBUtils.GetSettingByName("SecurityName"),
                AuthenticationKey = DBUtils.GetSettingByName("AuthenticationKey"),
                PrivateKey = DBUtils.GetSettingByName("PrivateKey"),
                OvocPublicIp = DBUtils.GetSettingByName("OvocPublicIp"),
                OvocPublicUser = DBUtils.GetSettingByName("OvocPublicUser"),
                OvocPublicPassword = DBUtils.GetSettingByName("OvocPublicPassword")
            };
            int.TryParse(DBUtils.GetSettingByName("EmsTrapPort"), out int trapPort);
            settings.EmsTrapPort = trapPort;
            int.TryParse(DBUtils.GetSettingByName("EmsKeepAlivePort"), out int keepAlivePort);
            settings.EmsKeepAlivePort = keepAlivePort;
            if (Enum.TryParse(DBUtils.GetSettingByName("AuthenticationProtocol"), out AuthenticationProtocolType authentication))
            {
                settings.AuthenticationProtocol = authentication;
            }
            if (Enum.TryParse(DBUtils.GetSettingByName("PrivateProtocol"), out PrivateProtocolType privacy))
            {
                settings.PrivateProtocol = privacy;
            }
            if (bool.TryParse(DBUtils.GetSettingByName("ManagedSBC"), out bool managedSbc))
            {
                settings.ManagedSBC = managedSbc;
            }
            return settings;
        }

        public static LicenseManagerSettings GetLicenseManagerSettings()
        {
            int.TryParse(DBUtils.GetSettingByName("LicenseManagerPort"), out int port);
            int.TryParse(DBUtils.GetSettingByName("LicenseManagerEnable"), out int enable);
            return new LicenseManagerSettings
            {
                LicenseManagerAddress = DBUtils.GetSettingByName("LicenseManagerAddress"),
                EmsPort = port,
                UserName = DBUtils.GetSettingByName("LicenseManagerUserName"),
                Password = DBUtils.GetSettingByName("LicenseManagerPassword"),
                Enable = enable
            };
        }
    }
}
