/*
 * Polls an SBC over its HTTP REST API on a timer and mirrors its state into the agent: it
 * registers the SBC as a system component, raises and clears an unreachable alarm, detects
 * restarts from the reported uptime, and copies the SBC's active alarms into AlarmsHandler. Init
 * loads the credentials, IP and ignore list, starts the timer and registers the component. Each
 * tick calls GetLastChangeTime, which calls GetStatusOfSBC only when the SBC's last-change value
 * differs from the stored one. GetStatusOfSBC updates component info, handles restarts and then
 * calls GetActiveAlarmsList, which fetches each alarm's details through GetAlarmInfo.
 * HandleManagedByEMS turns this cycle on and off, and the _syncStop lock keeps a tick from running
 * while support is being removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Text;
using NLog;
using MainAgent.Config;
using MainAgent.Model.DBObjects;
using MainAgent.RestApiClient;
using MainAgent.Model.Rest;
using MainAgent.Model.Cache;
using MainAgent.SnmpLayer;
using RestModel.Model;
using MainAgent.SQLiteDBAccessLayer;


namespace MainAgent.ServerLogic
{
    /// <summary>
    /// Single shared instance reached through Instance; the constructor does no work, so Init must
    /// run before polling starts or before Dispose can stop the timer.
    /// </summary>
    public class SbcHandler : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Volatile so that the unlocked null check in Instance sees a fully published instance.
        /// </summary>
        private static volatile SbcHandler _instance = null;
        /// <summary>
        /// _syncRoot guards singleton creation and Dispose. _syncStop serialises timer ticks
        /// against removal in HandleManagedByEMS, because Timer.Elapsed runs on thread-pool threads
        /// and ticks may overlap.
        /// </summary>
        private static object _syncRoot = new Object();
        private static object _syncStop = new Object();        
        private System.Timers.Timer _timer;
        /// <summary>
        /// Full Authorization header value built by SetCredentials and sent with every request.
        /// </summary>
        private string _credentials = null;   
        private string _sbcIP = null;
        /// <summary>
        /// Fixed FQDN used as the key for the component row and for the alarms and events raised
        /// for the SBC.
        /// </summary>
        private string _sbcFQDN = "SBC";
        /// <summary>
        /// Last lastChange value reported by the SBC; it is null until the first successful poll,
        /// so the first comparison always counts as a change.
        /// </summary>
        private string _lastChangeTime = null;
        /// <summary>
        /// Estimated boot moment (now minus the reported uptime), not a duration; null means no
        /// status has been seen yet, so no restart can be detected.
        /// </summary>
        private DateTime? _sbcUpTime = null;  
        /// <summary>
        /// Alarm OIDs skipped by HandleActiveAlarms, compared exactly as written in the config.
        /// </summary>
        private List<string> _ignoreOIDs = null;
        /// <summary>
        /// Set true at the end of Init and false on removal; timer ticks and the unreachable-alarm
        /// path check it.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Whether the unreachable alarm is currently raised, so that GetStatusOfSBC and
        /// GetLastChangeTime send it once per outage and GetLastChangeTime clears it once on
        /// recovery.
        /// </summary>
        private bool _hasAlarm = false;

        public SbcHandler()
        {
        }

        public static SbcHandler Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner one stops two threads that both saw null from creating two
                // instances.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("SbcHandler: Starting...");

                                _instance = new SbcHandler();   
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "SbcHandler: Error");

                                // Rethrown so callers see the failure; _instance stays null, so
                                // the next access tries again.
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                // Relies on Init having created _timer; it only stops polling and leaves component
                // rows and alarms as they are.
                _timer.Stop();
                log.Info("SbcHandler: Stopped timer for polling SBC");
            }
        }

        public void Init()
        {
            log.Info("SbcHandler: Init - starts");            

            // Get sbc web access user and password
            string sbcUser = DBUtils.GetSettingByName(DbDefs.SbcUserKey);
            string sbcPassword = DBUtils.GetSettingByName(DbDefs.SbcPasswordKey);           

            // Done first so the header exists before the first request below.
            SetCredentials(sbcUser, sbcPassword);

            // Get SBC IP
            _sbcIP = AppConfig.Instance.SystemConfig.sbcInternalIP;

            // Set list of alarm OIDs to be ignored during SBC alarm handling
            string[] oidArr = AppConfig.Instance.SystemConfig.sbcIgnoreAlarmList.Split(',');
            // Split keeps entries exactly as written, so a space around a comma becomes part of
            // the OID that must match.
            _ignoreOIDs = new List<string>(oidArr);

            // Start timer for polling SBC
            _timer = new System.Timers.Timer(AppConfig.Instance.SystemConfig.sbcPollingInterval); // in milliseconds           
            // The timer starts before _isRunning is set, so any tick that fires while Init is
            // still registering the component returns at once in TimerElapsed.
            _timer.Enabled = true;
            _timer.Elapsed += new ElapsedEventHandler(TimerElapsed);
            _timer.Start();           

            // Check if SBC already exists in components. If not, add it
            SystemComponents comp = DBUtils.GetComponentByFqdn(_sbcFQDN);

            // Only a missing component is added; when HandleManagedByEMS has just added it, this
            // lookup is expected to find the row, and the add is skipped.
            if (comp == null)
            {
                // Add SBC to components
                comp = new SystemComponents();
                comp.fqdn = _sbcFQDN;
                comp.ip_address = AppConfig.Instance.SystemConfig.sbcInternalIP;
                comp.name = "SBC";
                comp.type = "SBC";

                log.Info("SbcHandler: Init - add SBC to database");                

                DbUtilsWrapper.AddComponent(comp);

                log.Info("SbcHandler: Init - update cache objects");

                // Update cache
                TopologyHandler.Instance.LoadComponentsFromDB();

                log.Info("SbcHandler: Init - add to topology SNMP table");

                // Read back from the database so that the row passed to the SNMP topology table
                // carries its stored id.
                comp = DBUtils.GetComponentByFqdn("SBC");

                // Add to topology table
                SnmpEngine.Instance.UpdateTopologyRow(comp);                
            }

            // Set only after registration so that polling starts with the component present; the
            // status call that follows gives the first uptime value and the first alarm list.
            _isRunning = true;

            // Update initial SBC status
            GetStatusOfSBC();

            log.Info("SbcHandler: Init - completed");
        }

        public void SetCredentials(string sbcUser, string sbcPassword)
        {
            // Builds an HTTP Basic Authorization value: user and password joined by a colon, taken
            // as ASCII bytes, encoded as Base64 and prefixed with Basic. For user a and password b
            // this gives a:b, then YTpi, then Basic YTpi. Encoding.ASCII turns non-ASCII
            // characters into question marks.
            string sbcAuthInfo = String.Format("{0}:{1}",
                                                sbcUser,
                                                sbcPassword);

            string encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(sbcAuthInfo));
            _credentials = String.Format("{0} {1}", "Basic", encoded);
        }

        public void HandleManagedByEMS(bool bManagedByEMS)
        {
            // Both branches return without doing anything when the requested state already matches
            // _isRunning, so repeated calls with the same flag change nothing.
            if (bManagedByEMS == true)
            {
                if (_isRunning == true)
                {
                    // Already running. Return.
                    return;
                }

                log.Info("SbcHandler: HandleManagedByEMS - SBC is now managed by EMS");

                // Add SBC to components
                SystemComponents comp = new SystemComponents();
                comp.fqdn = _sbcFQDN;
                comp.ip_address = AppConfig.Instance.SystemConfig.sbcInternalIP;
                comp.name = "SBC";
                comp.type = "SBC";

                log.Info("SbcHandler: HandleManagedByEMS - add SBC to database");

                DbUtilsWrapper.AddComponent(comp);

                log.Info("SbcHandler: HandleManagedByEMS - update cache objects");

                // Update cache
                TopologyHandler.Instance.LoadComponentsFromDB();

                log.Info("SbcHandler: HandleManagedByEMS - add to topology SNMP table");

                comp = DBUtils.GetComponentByFqdn("SBC");

                // Add to topology table
                SnmpEngine.Instance.UpdateTopologyRow(comp);

                // Init reloads the settings, starts a new timer and runs the first status poll.
                Init();
            }
            else // bManagedByEMS == false
            {
                if (_isRunning == false)
                {
                    // Already not running. Return.
                    return;
                }

                log.Info("SbcHandler: HandleManagedByEMS - SBC is not managed by EMS - Remove from components");

                // Holding _syncStop waits for any tick in progress and keeps new ones out until
                // the component is gone; ticks that get the lock later see _isRunning false and
                // return.
                lock (_syncStop)
                {
                    _isRunning = false;

                    // Remove from components and update UI menu and components page
                    log.Info("SbcHandler: HandleManagedByEMS - stop polling thread");

                    _timer.Stop();

                    // Remove alarms generated from other components
                    log.Info("SbcHandler: HandleManagedByEMS - clear alarms");

                    AlarmsHandler.Instance.ClearActiveComponentAlarms(_sbcFQDN);

                    log.Info("SbcHandler: HandleManagedByEMS - remove from database");

                    // Looked up before removal because its id is still needed for
                    // RemoveTopologyRow after the database row is deleted.
                    SystemComponents comp = DBUtils.GetComponentByFqdn(_sbcFQDN);

                    DbUtilsWrapper.RemoveComponent(_sbcFQDN);

                    log.Info("SbcHandler: HandleManagedByEMS - update cache objects");

                    // Update cache
                    TopologyHandler.Instance.LoadComponentsFromDB();

                    log.Info("SbcHandler: HandleManagedByEMS - remove from topology SNMP table");

                    SnmpEngine.Instance.RemoveTopologyRow(comp.id);                    

                    // Reset so that a later re-enable starts fresh: no restart is inferred from
                    // the old uptime, and the first lastChange counts as a change.
                    _hasAlarm = false;
                    _sbcUpTime = null;
                    _lastChangeTime = null;                   
                }

                log.Info("SbcHandler: SBC support removed");
            }
        }

        // Timer method
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("SbcHandler: Timer has elapsed. Polling SBC");

            // Same lock as removal, so a poll never runs part-way through HandleManagedByEMS
            // turning support off.
            lock (_syncStop)
            {
                if (_isRunning == false)
                    return;

                GetLastChangeTime();
            }
        }

        /// <summary>
        /// Reads /api/v1/status, updates the component info on first contact or after a restart,
        /// and then refreshes the alarm list. A failed request raises the unreachable alarm only if
        /// it is not already raised. This method never clears that alarm; that happens on
        /// GetLastChangeTime's next successful request.
        /// </summary>
        private void GetStatusOfSBC()
        {
            log.Info("SbcHandler: Going to retrieve the status of the SBC");

            // Compose request

            string uri = String.Format("http://{0}/api/v1/status", _sbcIP);
            string method = RestApiDefs.MethodGet;
            string body = null;
            string jsonContent = null;

            // Send HTTP GET request and wait for response
            try
            {
                jsonContent = RestApiAccess.SendRestRequest(uri, method, body, _credentials);
            }
            catch (Exception ex)
            {
                log.Warn("SbcHandler: Retrieving SBC status failed: {0}", ex.Message);

                if (_hasAlarm == false)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                                        AlarmsHandler.Instance.GetUnreachableAlarmSeverity(),
                                                        SnmpDefs.ManEnvUnreachableAlarmTextSBC,
                                                        _sbcFQDN);

                    _hasAlarm = true;
                }

                return;
            }

            // Parse returned JSON from the response
            SbcStatusResponse sbcStatus = null;

            try
            {
                sbcStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<SbcStatusResponse>(jsonContent);

                // systemUpTime is in seconds, so subtracting it from the current time gives the
                // boot moment.
                DateTime newUpTime = DateTime.Now.Subtract(TimeSpan.FromSeconds(sbcStatus.systemUpTime));

                TimeSpan diff = new TimeSpan();

                // With no previous value, diff stays zero, and the condition below treats that
                // case as first contact.
                if (_sbcUpTime != null)
                {
                    diff = newUpTime.Subtract((DateTime) _sbcUpTime);                    
                }

                log.Debug("newUpTime={0} previousUpTime={1} diff={2}", newUpTime, _sbcUpTime, diff.TotalSeconds);

                // A restart is assumed when the boot moment moved forward by more than 30 seconds.
                // Example: the stored value is 10:00:00, and at 10:05:00 the SBC reports 60
                // seconds of uptime, so the new boot moment is 10:04:00 and diff is 240 seconds,
                // which counts as a restart. Without a restart the boot moment only drifts by
                // polling jitter, and a negative diff never counts.
                if ((diff.TotalSeconds > 30 && _sbcUpTime != null) || _sbcUpTime == null)
                {
                    // Update sbc information
                    SystemInformation sysInfo = new SystemInformation();
                    sysInfo.MachineFqdn = _sbcFQDN;
                    sysInfo.IpAddresses = new List<string>();
                    sysInfo.IpAddresses.Add(sbcStatus.ipAddress);
                    sysInfo.OsVersion = sbcStatus.versionID;
                    sysInfo.UpTime = newUpTime.ToString("MM/dd/yyyy HH:mm:ss");

                    // Component info is written on first contact and after each restart only; the
                    // serial number is passed alongside the SystemInformation.
                    DbUtilsWrapper.UpdateComponentInfo(sysInfo, sbcStatus.serialNumber);

                    // First contact only records the info; a detected restart also raises the
                    // event and clears alarms.
                    if (_sbcUpTime != null)
                    {
                        // This means that diff > 30 and object was restarted...
                        log.Info("SbcHandler: A restart was detected in SBC. Proceeding...");

                        HandleRestart();
                    }                    
                }
                else
                {
                    log.Debug("SbcHandler: No restart detected in SBC.");
                }

                // Stored after every successful parse, so the next comparison is against the
                // latest boot moment; the alarm list is then refreshed in the same poll.
                _sbcUpTime = newUpTime;

                // Update alarms list
                GetActiveAlarmsList();
            }
            catch (Exception ex)
            {
                log.Error(ex, "SbcHandler: Retrieving the status of the SBC failed. " +
                              "Server response:{0} has an invalid JSON format",
                              jsonContent);
            }
        }

        /// <summary>
        /// Sends a major restart event for the SBC and clears its active alarms, so the alarm list
        /// that GetStatusOfSBC fetches next rebuilds them from scratch.
        /// </summary>
        private void HandleRestart()
        {
            // Send event - RestartEvent - Severity("Major")
            EventsHandler.Instance.SendEvent(SnmpDefs.ManEnvRestartEvent,
                                                String.Format(SnmpDefs.ManEnvRestartEventText, "SBC"),
                                                ESeverityType.Major,
                                                _sbcFQDN);

            // Remove alarms generated from other components
            AlarmsHandler.Instance.ClearActiveComponentAlarms(_sbcFQDN);
        }

        /// <summary>
        /// Per-tick check: reads /api/v1/alarms/active/lastChange and calls GetStatusOfSBC only
        /// when the value differs from the stored one, so an unchanged SBC costs one request per
        /// tick.
        /// </summary>
        private void GetLastChangeTime()
        {
            log.Info("SbcHandler: Going to retrieve the last change time");

            // Compose request
            string uri = String.Format("http://{0}/api/v1/alarms/active/lastChange", _sbcIP);
            string method = RestApiDefs.MethodGet;
            string body = null;
            string jsonContent = null;

            // Send HTTP GET request and wait for response
            try
            {
                jsonContent = RestApiAccess.SendRestRequest(uri, method, body, _credentials);

                // Any successful request here counts as reachable and clears the unreachable alarm
                // once.
                if (_hasAlarm == true)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                                        ESeverityType.Cleared,
                                                        SnmpDefs.ManEnvUnreachableAlarmTextSBC,
                                                        _sbcFQDN);
                    _hasAlarm = false;
                }
            }
            catch (Exception ex)
            {
                log.Warn("SbcHandler: Retrieving SBC last change time failed: {0}", ex.Message);

                if (_hasAlarm == false && _isRunning == true)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                                        AlarmsHandler.Instance.GetUnreachableAlarmSeverity(),
                                                        SnmpDefs.ManEnvUnreachableAlarmTextSBC,
                                                        _sbcFQDN);
                    _hasAlarm = true;
                }

                // Returning leaves _lastChangeTime unchanged, so the first successful poll after
                // an outage compares against the value from before it.
                return;
            }

            // Parse returned JSON from the response
            SbcLastChangeResponse changeResp = null;

            try
            {
                changeResp = Newtonsoft.Json.JsonConvert.DeserializeObject<SbcLastChangeResponse>(jsonContent);

                // Equals is called on the new value, so a null _lastChangeTime never matches and
                // the first poll always proceeds; a null lastChange in the response throws and
                // ends in the catch below.
                if (changeResp.lastChange.Equals(_lastChangeTime))
                {
                    log.Info("SbcHandler: No change detected in SBC. Do nothing");

                    _lastChangeTime = changeResp.lastChange;
                }
                else
                {
                    log.Info("SbcHandler: A change was detected in SBC. Proceeding...");

                    // Stored before GetStatusOfSBC runs, so a status poll that fails is not
                    // repeated until lastChange moves again.
                    _lastChangeTime = changeResp.lastChange;

                    GetStatusOfSBC();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "SbcHandler: Retrieving information when the last change in the alarms table occurred failed. " +
                              "Server response:{0} has an invalid JSON format",
                              jsonContent);
            }
        }

        private void GetActiveAlarmsList()
        {
            log.Info("SbcHandler: Going to retrieve a list of the active alarms in the SBC");

            // Compose request
            string uri = String.Format("http://{0}/api/v1/alarms/active", _sbcIP);
            string method = RestApiDefs.MethodGet;
            string body = null;
            string jsonContent = null;

            // Send HTTP GET request and wait for response
            try
            {
                jsonContent = RestApiAccess.SendRestRequest(uri, method, body, _credentials);
            }
            catch (Exception ex)
            {
                // An exception whose HResult equals ErrorCodes.NoContent is read as an empty alarm
                // list, so all stored alarms for the SBC are cleared.
                if (ex.HResult == ErrorCodes.NoContent)
                {
                    // A 204 response means that there are no alarms
                    log.Info("SbcHandler: No alarms are retrieved");

                    AlarmsHandler.Instance.ClearActiveComponentAlarms(_sbcFQDN);
                    return;
                }

                // Any other failure raises the unreachable alarm and leaves the stored SBC alarms
                // as they were.
                AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                                            AlarmsHandler.Instance.GetUnreachableAlarmSeverity(),
                                                            SnmpDefs.ManEnvUnreachableAlarmTextSBC,
                                                            _sbcFQDN);
                _hasAlarm = true;
                return;
            }

            // Parse returned JSON from the response
            SbcActiveAlarmsResponse alarmsResp = null;
            try
            {
                alarmsResp = Newtonsoft.Json.JsonConvert.DeserializeObject<SbcActiveAlarmsResponse>(jsonContent);
                HandleActiveAlarms(alarmsResp.alarms);
            }
            catch (Exception ex)
            {
                log.Error(ex, "SbcHandler: Retrieving a list of the active alarms in the SBC failed. " +
                              "Server response:{0} has an invalid JSON format", 
                              jsonContent);
            }
        }

        /// <summary>
        /// Reconciles the stored SBC alarms with the list just read. FindRemovedSBCAlarms gets the
        /// current IDs first, so that alarms no longer reported can be cleared. Each listed alarm
        /// is then fetched in detail and added or updated unless its OID is in the ignore list.
        /// </summary>
        private void HandleActiveAlarms(List<SbcActiveAlarm> alarms)
        {
            // Get SBC alarm IDs
            List<int> sbcAlarmIDs = alarms.Select(a => a.id).ToList();

            // Find alarms previously existed that were removed and send clear alarm snmp
            AlarmsHandler.Instance.FindRemovedSBCAlarms(sbcAlarmIDs, _sbcFQDN);

            // Handle existing alarms
            foreach (SbcActiveAlarm alarm in alarms)
            {
                // Get details of alarm
                SbcAlarmInfoResponse sbcAlarm = GetAlarmInfo(alarm.id);

                // Null when the detail reply could not be parsed; the alarm is skipped this round
                // and comes up again on the next detected change.
                if (sbcAlarm == null)
                {
                    continue;
                }

                // Check if the alarm has to be ignored
                if (_ignoreOIDs.Contains(sbcAlarm.oid) == false)
                {
                    // Add new alarm to cache
                    TrapData td = new TrapData();

                    // Fields not taken from the SBC are set to empty text, not left null.
                    td.AdditionalInfo1 = "";
                    td.AdditionalInfo2 = "";

                    try
                    {
                        string dt = sbcAlarm.date;

                        // Only the text before the first dot is parsed, which drops a
                        // fractional-seconds part; a date that still fails to parse, or is null,
                        // falls back to the current local time.
                        if (sbcAlarm.date.Contains('.'))
                        {
                            dt = sbcAlarm.date.Split('.')[0];
                        }

                        td.dateTime = DateTime.Parse(dt);
                    }
                    catch (Exception e)
                    {
                        log.Warn("SbcHandler: Parse alarm time failed {0} - {1}. Use current time", sbcAlarm.date, e.Message);

                        td.dateTime = DateTime.Now;
                    }

                    td.IsAlarm = true;
                    td.IsSBC = true;
                    td.Name = sbcAlarm.oid;
                    td.Severity = sbcAlarm.severity;
                    td.Source = sbcAlarm.source;
                    td.Text = sbcAlarm.description;
                    td.Type = EAlarmType.other;
                    // SourceId keeps the SBC's own alarm id, the same id passed to
                    // FindRemovedSBCAlarms, while UniqID is set to -1.
                    td.UniqID = -1;
                    td.Match = "";
                    td.Fqdn = _sbcFQDN;
                    td.SourceId = sbcAlarm.id;

                    AlarmsHandler.Instance.AddOrUpdateAlarm(td);
                }
                else
                {
                    log.Info("SbcHandler: Ignore alarm {0}", sbcAlarm.oid);
                }
            }             
        }

        /// <summary>
        /// Fetches one alarm's details from /api/v1/alarms/active/{id} with oid=1 in the query
        /// string; returns null when the reply cannot be deserialized.
        /// </summary>
        private SbcAlarmInfoResponse GetAlarmInfo(int alarmId)
        {
            log.Info("SbcHandler: Going to retrieve the details of alarm id {0}", alarmId);

            // Compose request
            string uri = String.Format("http://{0}/api/v1/alarms/active/{1}?oid=1", _sbcIP, alarmId);
            string method = RestApiDefs.MethodGet;
            string body = null;
            string jsonContent = null;

            // Send HTTP GET request and wait for response
            try
            {
                jsonContent = RestApiAccess.SendRestRequest(uri, method, body, _credentials);
            }
            catch(Exception)
            {
                AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                                            AlarmsHandler.Instance.GetUnreachableAlarmSeverity(),
                                                            SnmpDefs.ManEnvUnreachableAlarmTextSBC,
                                                            _sbcFQDN);
                _hasAlarm = true;
            }                

            // Parse returned JSON from the response
            SbcAlarmInfoResponse alarmInfoResp = null;
            try
            {
                alarmInfoResp = Newtonsoft.Json.JsonConvert.DeserializeObject<SbcAlarmInfoResponse>(jsonContent);
            }
            catch(Exception ex)
            {
                log.Error(ex, "SbcHandler: Retrieving the details of alarm id {0} failed. Server response:{1} has an invalid JSON format", 
                                alarmId, jsonContent);                                
            }

            return alarmInfoResp;
        }
    }
}
