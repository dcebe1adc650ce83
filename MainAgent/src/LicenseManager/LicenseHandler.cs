using MainAgent.Config;
using MainAgent.Model.DBObjects;
using MainAgent.Model.Rest;
using MainAgent.ServerLogic;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using NLog;
using RestModel.Model;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace MainAgent.LicenseManager
{
    /// <summary>
    /// Keeps the connection to the licence pool server and asks it for this device's licence:
    /// first the device ID, then the licence, then reports the status. A failed step raises the
    /// licence pool alarm with the step's text; a full pass clears it.
    /// </summary>
    public class LicenseHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile LicenseHandler _instance = null;
        private static readonly object _syncRoot = new object();
        private static readonly object _syncUpdate = new object();

        public static LicenseHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            log.Info("LicenseHandler: Starting...");
                            _instance = new LicenseHandler();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Saves the server connection; with updateLicense the licence is asked for at once.
        /// </summary>
        public void UpdateServerConnection(LicenseManagerSettings settings, bool updateLicense)
        {
            log.Info("LicenseHandler: UpdateServerConnection address '{0}' port {1} enable {2}", settings.LicenseManagerAddress, settings.EmsPort, settings.Enable);
            Save("LicenseManagerAddress", settings.LicenseManagerAddress);
            Save("LicenseManagerPort", settings.EmsPort.ToString());
            Save("LicenseManagerUserName", settings.UserName);
            Save("LicenseManagerPassword", settings.Password);
            Save("LicenseManagerEnable", settings.Enable.ToString());

            if (updateLicense)
            {
                StartLicenseUpdate();
            }
        }

        /// <summary>
        /// Runs one pass against the saved server, when the connection is enabled.
        /// </summary>
        public LicenseStatus StartLicenseUpdate()
        {
            lock (_syncUpdate)
            {
                LicenseManagerSettings settings = DbUtilsWrapper.GetLicenseManagerSettings();
                if (settings.Enable == 0 || string.IsNullOrEmpty(settings.LicenseManagerAddress))
                {
                    log.Info("LicenseHandler: license manager connection is disabled");
                    return LicenseStatus.Fail;
                }

                string serialNumber = DBUtils.GetSettingByName(DbDefs.SerialNumberKey);
                string baseUrl = string.Format("{0}://{1}:{2}/", AppConfig.Instance.SystemConfig.httpLicenseMode, settings.LicenseManagerAddress, settings.EmsPort);
                using (HttpClient client = CreateClient(baseUrl, settings))
                {
                    if (!Request(client, HttpMethod.Get, "devices/" + Uri.EscapeDataString(serialNumber), SnmpDefs.LicensePoolInfraAlarmTextDevice).Result
                        || !Request(client, HttpMethod.Get, "licenses/" + Uri.EscapeDataString(serialNumber), SnmpDefs.LicensePoolInfraAlarmTextLicense).Result)
                    {
                        return LicenseStatus.Fail;
                    }
                    if (!Request(client, HttpMethod.Put, "devices/" + Uri.EscapeDataString(serialNumber) + "/status", SnmpDefs.LicensePoolInfraAlarmTextStatus).Result)
                    {
                        return LicenseStatus.Partial;
                    }
                }

                AlarmsHandler.Instance.SendAlarm(SnmpDefs.LicensePoolInfraAlarm, ESeverityType.Cleared, SnmpDefs.LicensePoolInfraAlarmTextStatus);
                return LicenseStatus.Success;
            }
        }

        private static HttpClient CreateClient(string baseUrl, LicenseManagerSettings settings)
        {
            HttpClient client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(30) };
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.UserName + ":" + settings.Password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            return client;
        }

        /// <summary>
        /// False, with the alarm raised, when the server can't be reached or refuses the request.
        /// </summary>
        private static async Task<bool> Request(HttpClient client, HttpMethod method, string path, string alarmText)
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(method, path)))
                {
                    response.EnsureSuccessStatusCode();
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Warn("LicenseHandler: {0} {1} failed: {2}", method, path, ex.Message);
                AlarmsHandler.Instance.SendAlarm(SnmpDefs.LicensePoolInfraAlarm, ESeverityType.Major, alarmText);
                return false;
            }
        }

        private static void Save(string name, string value)
        {
            DbUtilsWrapper.SaveSetting(name, value ?? "", SettingType.License);
        }
    }
}
