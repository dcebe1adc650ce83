/*
 * Watches disk usage and certificate expiry on the local machine, turns each reading into a
 * severity using a JSON-configured threshold list, and posts severity changes to a manager REST
 * service. Init starts two repeating timers, a fast one for the three disk checks and a slow one
 * for certificates, then loads Config/<ServerType>_Monitor.json and runs one immediate check on a
 * background task. Every check ends in HandleAlarm, which compares the new severity with the last
 * one stored in _alarmStates and calls SendAlarm only when it changes. SendAlarm keeps non-Good
 * alarms in _activeAlarms, which GetAllGeneralAlarms reads under _sync. UpdateGeneralAlarmsConfig
 * replaces the configuration in memory, and SetCertificateWhiteList rewrites the certificate
 * whitelist on disk.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.RestClient;
using Newtonsoft.Json;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;


namespace AlarmsAgent.Core.Alarms.Monitor
{
    public class GeneralAlarmManager : IDisposable, IAlarm
    {
        /// <summary>
        /// Relative folder, so the config files are resolved against the process working directory.
        /// </summary>
        private const string c_ConfigFolder = "Config";

        private Timer _AdminUltraFreqTimer;
        private Timer _AdminLowFreqTimer;
        private GeneralAlarmsConfig _alarmConfig = null;
        /// <summary>
        /// Last severity sent per alarm type, indexed by (int)GeneralAlarmType, so the enum values
        /// must fall within 0..count-1.
        /// </summary>
        private ESeverityType[] _alarmStates = null;
        /// <summary>
        /// Last non-Good alarm item per type, or null once the type returns to Good; reads and
        /// writes go through _sync.
        /// </summary>
        private GeneralAlarmItem[] _activeAlarms = null;

        private object _sync = new object();

        public GeneralAlarmManager()
        {
            // Both arrays get one slot per enum name, and every type starts at Good, so nothing is
            // sent until a reading moves a type away from Good.
            _alarmStates = new ESeverityType[Enum.GetNames(typeof(GeneralAlarmType)).Length];
            _activeAlarms = new GeneralAlarmItem[Enum.GetNames(typeof(GeneralAlarmType)).Length];

            for (int x = 0; x < _alarmStates.Length; ++x)
            {
                _alarmStates[x] = ESeverityType.Good;
                _activeAlarms[x] = null;
            }
        }

        /// <summary>
        /// Intentionally empty: the manager cannot be switched off, and IsOn always reports true.
        /// </summary>
        public void SetOnOff(bool isOn)
        {
            // alwayes ON
        }

        public bool IsOn()
        {
            // alwayes ON
            return true;
        }

       public void Init()   // initialize and Load config 
        {
            log.Info($"GeneralAlarmManager: Init starts");
            // The config intervals are in seconds, and System.Timers.Timer takes milliseconds:
            // ultraCheckInterval 30 gives 30000 ms. Elapsed repeats on thread-pool threads until
            // the timer is stopped.
            _AdminUltraFreqTimer = new Timer(AppConfig.Instance.SystemConfig.ultraCheckInterval * 1000);
            _AdminUltraFreqTimer.Enabled = true;
            _AdminUltraFreqTimer.Elapsed += new ElapsedEventHandler(HighFreqTimerElapsed);
            _AdminUltraFreqTimer.Start();

            _AdminLowFreqTimer = new Timer(AppConfig.Instance.SystemConfig.lowCheckInterval * 1000);
            _AdminLowFreqTimer.Enabled = true;
            _AdminLowFreqTimer.Elapsed += new ElapsedEventHandler(LowFreqTimerElapsed);
            _AdminLowFreqTimer.Start();

            // A config file that is missing any alarm type stops startup with an exception,
            // because every check indexes AgentAlarms directly by type.
            if (!LoadGeneralAlarmsConfig())
            {
                throw new ConfigurationErrorsException($"GeneralAlarmManager: Read admin monitor config failed!");
            }

            // now setup threads for checking physical quantities
            InitAlarmChecks();

            log.Info($"GeneralAlarmManager: Init ends");
        }

        // Stop and dispose all timers
        public void Dispose()
        {
            // Only stops both timers; it does not detach their handlers or dispose them.
            _AdminUltraFreqTimer.Stop();
            log.Info("ServerLogicComp: Stopped timer for low frequency info");
            _AdminLowFreqTimer.Stop();
            log.Info("ServerLogicComp: Stopped timer for high frequency info");
        }

        public void InitAlarmChecks()
        {
            // Fire-and-forget: the task is not awaited, so Init returns before the first checks
            // finish.
            Task t = Task.Run(() => CheckAlarms());
        }

        /// <summary>
        /// Returns false when the file cannot be read or parsed, or when any GeneralAlarmType has
        /// no entry in AgentAlarms. In the second case the parsed config has already been stored in
        /// _alarmConfig.
        /// </summary>
        private bool LoadGeneralAlarmsConfig()
        {
            log.Info($"GeneralAlarmManager: LoadGeneralAlarmsConfig");
            bool bRes = true;
            string sAlarmConfigFilePath = "";
            try
            {
                string sServerType = AppConfig.Instance.SystemConfig.ServerType;
                // For example, ServerType "Prod" gives Config/Prod_Monitor.json. If that file is
                // absent, Config/Virtual_Monitor.json is used.
                sAlarmConfigFilePath = Path.Combine(c_ConfigFolder, sServerType + "_Monitor.json");
                if (!File.Exists(sAlarmConfigFilePath))
                {
                    log.Warn($"GeneralAlarmManager: LoadGeneralAlarmsConfig {sAlarmConfigFilePath} not found!!. Using Virtual_Monitor.json instead.");
                    sAlarmConfigFilePath = Path.Combine(c_ConfigFolder, "Virtual" + "_Monitor.json");
                }
                using (StreamReader r = new StreamReader(sAlarmConfigFilePath))
                {
                    string jsonString = r.ReadToEnd();
                    this._alarmConfig = JsonConvert.DeserializeObject<GeneralAlarmsConfig>(jsonString);
                }
                log.Info($"GeneralAlarmManager: LoadGeneralAlarmsConfig succeed.");
            }
            catch (Exception e)
            {
                log.Error($"GeneralAlarmManager: LoadGeneralAlarmsConfig failed to read admin monitor file {sAlarmConfigFilePath}, {e.Message}");
                return false;
            }

            // make sure we have all alarms type configured and initialized 

            foreach (GeneralAlarmType type in Enum.GetValues(typeof(GeneralAlarmType)))
            {
                GeneralAlarm alarm = null;
                if (!(_alarmConfig.AgentAlarms.TryGetValue(type, out alarm)))
                {
                    log.Error($"GeneralAlarmManager: LoadGeneralAlarmsConfig failed to find configuration for alarm {type.ToString()}");
                    bRes = false;
                }
            }

            return bRes;
        }
    /// <summary>
    /// Writes _alarmConfig back to the same file that LoadGeneralAlarmsConfig would pick, including
    /// the Virtual fallback. Returns false on any write or serialization exception.
    /// </summary>
    private bool SaveGeneralAlarmsConfig()
        {
            log.Info($"GeneralAlarmManager: SaveGeneralAlarmsConfig");

            bool bRes = true;
            string sAlarmConfigFilePath = "";
            try
            {
                string sServerType = AppConfig.Instance.SystemConfig.ServerType;
                sAlarmConfigFilePath = Path.Combine(c_ConfigFolder, sServerType + "_Monitor.json");
                if (!File.Exists(sAlarmConfigFilePath))
                {
                    log.Warn($"GeneralAlarmManager: SaveGeneralAlarmsConfig {sAlarmConfigFilePath} not found!!. Using Virtual_Monitor.json instead.");
                    sAlarmConfigFilePath = Path.Combine(c_ConfigFolder, "Virtual" + "_Monitor.json");
                }

                // Enums are written as names, and null properties are left out, so the saved file
                // stays readable and loads back through DeserializeObject.
                string jsonContent = JsonConvert.SerializeObject(_alarmConfig, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Newtonsoft.Json.Formatting.Indented,
                    Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
                });

                // append=false overwrites the whole file.
                using (var tw = new StreamWriter(sAlarmConfigFilePath, false))
                {
                    tw.Write(jsonContent);
                }
                log.Info($"GeneralAlarmManager: SaveGeneralAlarmsConfig succeed.");
            }
            catch (Exception e)
            {
                log.Error($"GeneralAlarmManager: SaveGeneralAlarmsConfig failed to read admin monitor file {sAlarmConfigFilePath}, {e.Message}");
                return false;
            }
            return bRes;
        }

        /// <summary>
        /// Validates a config sent by a caller and swaps it in memory only; it does not save it to
        /// disk. A missing type throws instead of returning false, so the method either returns
        /// true or throws. _alarmStates is kept, so severities are compared against those sent
        /// under the previous config.
        /// </summary>
        public bool UpdateGeneralAlarmsConfig(GeneralAlarmsConfig monitorConfig)
        {
            log.Info($"GeneralAlarmManager: UpdateGeneralAlarmsConfig");

            bool bRes = true;

            // make sure we have all alarms type configured and initialized
            foreach (GeneralAlarmType type in Enum.GetValues(typeof(GeneralAlarmType)))
            {
                GeneralAlarm alarm = null;
                if (!(monitorConfig.AgentAlarms.TryGetValue(type, out alarm)))
                {
                    log.Error($"GeneralAlarmManager: UpdateGeneralAlarmsConfig failed to find configuration for alarm {type.ToString()}");
                    bRes = false;
                    throw new ConfigurationErrorsException("Failed to find configuration for alarm: " + type.ToString());
                }
            }

            if (bRes == true)
            {
                this._alarmConfig = monitorConfig;
                log.Info($"GeneralAlarmManager: UpdateGeneralAlarmsConfig settings replaced successfuly.");
            }

            return bRes;
        }



        /// <summary>
        /// Slow timer: certificate expiry only.
        /// </summary>
        private void LowFreqTimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("ServerLogicComp: Low Freq Timer has elapsed. ");
            CheckCertificateExpires();
        }

        /// <summary>
        /// Fast timer: the three disk-usage alarms.
        /// </summary>
        private void HighFreqTimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Debug("ServerLogicComp: Status Timer has elapsed.");
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_OS);
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_INSTALL);
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_DATA);
        }

        /// <summary>
        /// One full pass over all four alarms, used only by the startup task.
        /// </summary>
        private void CheckAlarms()
        {
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_OS);
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_INSTALL);
            CheckDiskSpace(GeneralAlarmType.DISK_USED_PCT_DATA); 
            CheckCertificateExpires();
        }

        /// <summary>
        /// Source must equal a drive's Name exactly, e.g. "C:\" on Windows. If no ready drive
        /// matches, the reading stays 0% used.
        /// </summary>
        private void CheckDiskSpace(GeneralAlarmType eDiskType)
        {
            GeneralAlarm alarmConfig = _alarmConfig.AgentAlarms[eDiskType];
            if (!alarmConfig.IsOn)
            {
                return;
            }

            int diskUsedPct = 0;
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && (d.Name == alarmConfig.Source))
                {
                    // The division is done on long values, so the fraction is lost before the
                    // float conversion: 257 GB free of 1000 GB gives 25, and used becomes 100 - 25
                    // = 75.
                    float fFreePct = d.TotalFreeSpace * 100 / d.TotalSize;
                    diskUsedPct = 100 - (int)Math.Round(fFreePct);
                }
            }

            HandleAlarm((object)diskUsedPct, alarmConfig, eDiskType);
        }
    /// <summary>
    /// Finds the certificate with the fewest days left in the LocalMachine My and TrustedPeople
    /// stores and reports that number, with the certificate name as extra text.
    /// </summary>
    private void CheckCertificateExpires()
        {
            GeneralAlarm alarmConfig = _alarmConfig.AgentAlarms[GeneralAlarmType.CERT_EXPIRATION_IN_DAYS];
            if (!alarmConfig.IsOn)
            {
                return;
            }

            List<StoreName> storeNames = new List<StoreName>();
            storeNames.Add(StoreName.My);
            storeNames.Add(StoreName.TrustedPeople);

            // Stays int.MaxValue when no certificate passes the filters. Expired certificates give
            // negative days.
            int CertExpDays = int.MaxValue;
            DateTime now = System.DateTime.Today;
            string certName = null;

            foreach (StoreName st in storeNames)
            {
                X509Store store = new X509Store(st, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    // A non-empty whitelist selects the certificates by thumbprint, ignoring case,
                    // and in that mode the IgnoreList is not consulted. With an empty whitelist,
                    // every certificate is scanned except those in IgnoreList.
                    if (alarmConfig.WhiteList.Count > 0)
                    {
                        if (alarmConfig.WhiteList.Find(c => c.ToUpper() == certificate.Thumbprint.ToUpper()) == null)
                        {
                            log.Debug($"GeneralAlarmManager: CheckCertificateExpires Ignore certificate {certificate.FriendlyName} (not in the Whitelist)");
                            continue;
                        }
                    }
                    else if (alarmConfig.IgnoreList.Find(c => c.ToUpper() == certificate.Thumbprint.ToUpper()) != null)
                    {
                        log.Debug($"GeneralAlarmManager: CheckCertificateExpires Ignore certificate {certificate.FriendlyName}");
                        continue;
                    }

                    var timeSpan = certificate.NotAfter - now;
                    // TimeSpan.Days truncates, so 9 days and 23 hours counts as 9. Strict < keeps
                    // the first certificate found when two tie.
                    if (timeSpan.Days < CertExpDays)
                    {
                        CertExpDays = timeSpan.Days;
                        certName = certificate.FriendlyName.Length > 0 ? certificate.FriendlyName : certificate.SubjectName.Name;
                    }
                }
                store.Close();
            }
            HandleAlarm((object)CertExpDays, alarmConfig, GeneralAlarmType.CERT_EXPIRATION_IN_DAYS, certName);
        }
    /// <summary>
    /// value must be a boxed int for the IntHigher and IntLower conditions, which every caller here
    /// provides. The text is formatted with {0} as the value and {1} as extraText.
    /// </summary>
    private void HandleAlarm(Object value, GeneralAlarm alarmConfig, GeneralAlarmType eAlarmType, string extraText = null)
        {
            log.Debug($"GeneralAlarmManager: HandleAlarm {eAlarmType.ToString()}");
            ESeverityType AlarmSeverity = ESeverityType.Good;
            string sentText = alarmConfig.Text;
            bool breakLoop = false;

            // First - set default severity
            if (alarmConfig.DefaultSeverity != null)
            {
                try
                {
                    AlarmSeverity = (ESeverityType)Enum.Parse(typeof(ESeverityType), alarmConfig.DefaultSeverity);
                }
                catch (ArgumentException)
                {
                    log.Error($"GeneralAlarmManager: HandleAlarm {eAlarmType.ToString()}, '{alarmConfig.DefaultSeverity}' is not valid alarm severity");
                }
            }
            // Now check the thresholds and severities - in order 
            foreach (GeneralAlarmThresholdAndSeverity thresValue in alarmConfig.ThresholdAndSeverityList)
            {
                GeneralAlarmAlarmCond cond = alarmConfig.AlertWhen;
                switch (cond)
                {
                    case GeneralAlarmAlarmCond.IntHigher:
                        // int.Parse throws on a non-numeric Threshold, and that exception goes up
                        // to the timer or task that called the check.
                        int iThreshold1 = int.Parse(thresValue.Threshold);
                        //  Check that its higher then threshold and higher then current severity state (set above)
                        if ((int)value > iThreshold1 && (int)AlarmSeverity < (int)thresValue.Severity)
                        {
                            AlarmSeverity = thresValue.Severity;
                        }
                        break;
                    case GeneralAlarmAlarmCond.IntLower:
                        int iThreshold2 = int.Parse(thresValue.Threshold);
                        // Check for lower then threshold
                        if ((int)value < iThreshold2 && (int)AlarmSeverity < (int)thresValue.Severity)
                        {
                            AlarmSeverity = thresValue.Severity;
                        }
                        break;
                    case GeneralAlarmAlarmCond.StringEqual:
                        if (value.ToString().Equals(thresValue.Threshold))
                        {
                            AlarmSeverity = thresValue.Severity;
                        }
                        breakLoop = true;
                        break;
                    case GeneralAlarmAlarmCond.StringDiffer:
                        if (!value.ToString().Equals(thresValue.Threshold))
                        {
                            AlarmSeverity = thresValue.Severity;
                        }
                        breakLoop = true;
                        break;
                    case GeneralAlarmAlarmCond.AlwaysAlert:
                        if (value != null)
                        {
                            AlarmSeverity = thresValue.Severity;
                            // AlwaysAlert formats the text here, and the final string.Format at
                            // the end formats the result again.
                            sentText = string.Format(alarmConfig.Text, value.ToString());
                        }
                        breakLoop = true;
                        break;
                }
                if (breakLoop)
                {
                    break;
                }
            }
            // An alarm is sent only on a change, including a change back to Good, which clears it
            // at the manager. An unchanged severity on later checks sends nothing.
            if (AlarmSeverity != this._alarmStates[(int)eAlarmType])
            {
                this._alarmStates[(int)eAlarmType] = AlarmSeverity;
                string sFormatedText = string.Format(sentText, value.ToString(), extraText);
                SendAlarm(alarmConfig.MibName, AlarmSeverity, sFormatedText, eAlarmType, alarmConfig.Source);
                log.Info($"GeneralAlarmManager:HandleAlarm send alarm {eAlarmType.ToString()} with severity {AlarmSeverity}");
            }
        }

        /// <summary>
        /// async void: callers continue without waiting, and a failure in PostGeneralAlarm cannot
        /// be caught by them. A new REST client is built for each alarm.
        /// </summary>
        private async void SendAlarm(string name, ESeverityType severity, string text, GeneralAlarmType eAlarmType, string source = null)
        {
            var managerAlarmsClient = new ManagerRestClient(new RestConfig
            {
                BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl,
                RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
            });

            GeneralAlarms alarm = new GeneralAlarms();
            alarm.General = new List<GeneralAlarmItem>();

            GeneralAlarmItem alarmItem = new GeneralAlarmItem
            {
                Name = name,
                Severity = severity,
                Text = text,
                Source = source,
                AlarmTime = System.DateTime.Now
            };

            // _activeAlarms is updated before the post, so GetAllGeneralAlarms reflects the new
            // state even if the post fails.
            lock (_sync)
            {
                if (severity != ESeverityType.Good)
                {
                    _activeAlarms[(int)eAlarmType] = alarmItem;
                }
                else
                {
                    _activeAlarms[(int)eAlarmType] = null;
                }
            }

            // The request body always carries a single alarm item.
            alarm.General.Add(alarmItem);
            
            // Plain REST service sendout
            await managerAlarmsClient.PostGeneralAlarm(alarm);
        }

        /// <summary>
        /// Returns a new list of the currently non-Good alarms in enum order, copied under _sync so
        /// a concurrent SendAlarm cannot change it midway.
        /// </summary>
        public List<GeneralAlarmItem> GetAllGeneralAlarms()
        {
            List<GeneralAlarmItem> alarmList = new List<GeneralAlarmItem>();
            try
            {
                lock (_sync)
                {
                    foreach (GeneralAlarmType alarm in Enum.GetValues(typeof(GeneralAlarmType)))
                    {
                        if (_activeAlarms[(int)alarm] != null)
                        {
                            alarmList.Add(_activeAlarms[(int)alarm]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in GetMonitorAlarmsResponse");
                throw;
            }

            return alarmList;
        }

        /// <summary>
        /// Reloads the file first, so in-memory changes made by UpdateGeneralAlarmsConfig are
        /// discarded. It then sets the whitelist and saves. A non-empty list switches the
        /// certificate check to whitelist mode, and an empty one switches it back to the
        /// IgnoreList.
        /// </summary>
        public bool SetCertificateWhiteList(SetCertWhiteListRequest request)
        {
            if (!LoadGeneralAlarmsConfig())  // load the new config to memory
            {
                log.Error($"GeneralAlarmManager:SetCertificateWhiteList failed to Load configuration file - update failed");
                return false;
            }

            // Reached only when the load returned true, so the CERT_EXPIRATION_IN_DAYS entry is
            // known to exist.
            this._alarmConfig.AgentAlarms[GeneralAlarmType.CERT_EXPIRATION_IN_DAYS].WhiteList = request.CertList;

            if (!SaveGeneralAlarmsConfig())  // save the new config to file
            {
                log.Error($"GeneralAlarmManager:SetCertificateWhiteList failed to save configuration file - update failed");
                return false;
            }

            return true;
        }


        /// <summary>
        /// NLog logger named after this class, shared by all instances.
        /// </summary>
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    }
}
