/*
 * Raises and clears monitoring alarms and posts them as JSON to URLs from an admin monitor config.
 * Init must run first: it loads Config/OvocConfig.json, fails if any TeamsSbaAlarmType lacks an
 * entry, starts a polling timer and posts a restart notice. Each public handler and the timer poll
 * looks up its alarm config, returns early when that alarm is off, and passes a value to
 * HandleAlarm, which maps it to a severity through thresholds. The last severity per type lives in
 * _alarmStates, and SendAlarm posts in the background and mirrors the alarm into the shared active
 * list.
 */
using NLog;
using System;
using System.IO;
using TeamsSbaConfig.Model;
using TeamsSbaConfig.Model.Cache;
using TeamsSbaConfig.Model.Config;
using System.Timers;
using System.Threading.Tasks;
using System.Collections.Generic;
using TeamsSbaConfig.Controllers;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.WebServer.Authentication;
using Newtonsoft.Json;
using TeamsSbaConfig.Config;
using TeamsSbaConfig.Util;
using System.Net;
using System.Net.Security;
using System.Text;

namespace TeamsSbaConfig.Monitor
{
    /// <summary>
    /// Normally reached through the lazily created Instance; creating another object with the
    /// public constructor replaces the static active-alarm list.
    /// </summary>
    class AlarmsManager : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// volatile so that the unlocked null check in Instance sees a fully constructed object.
        /// </summary>
        static volatile AlarmsManager _instance = null;
        static object _syncRoot = new Object();
        public AlarmsManager() 
        {
            // One slot per TeamsSbaAlarmType name, indexed by the enum's integer value, so the
            // enum values must run from 0 to count minus one.
            _alarmStates = new ESeverityType[Enum.GetNames(typeof(TeamsSbaAlarmType)).Length];
            for (int i = 0; i < _alarmStates.Length; i++)
            {
                // Starting at Cleared means a first Cleared evaluation sends nothing, and the
                // first non-Cleared evaluation counts as a transition.
                _alarmStates[i] = ESeverityType.Cleared;
            }
            _activeAlarms = new List<ActiveAlarm>();
        }

        public static AlarmsManager Instance
        {
            get
            {
                // Double-checked locking means only the first callers contend for the lock. If the
                // constructor throws, the error is logged and rethrown, _instance stays null, and
                // the next access tries again.
                if (_instance == null)
                    lock (_syncRoot)
                        if (_instance == null)
                            try 
                            { 
                                _instance = new AlarmsManager(); 
                            }
                            catch (Exception e) 
                            { 
                                log.Fatal(e, "Configuration error"); 
                                throw; 
                            }

                return _instance;
            }
        }

        /// <summary>
        /// Only stops the timer created in Init, so Init must have run; the Elapsed handler stays
        /// attached.
        /// </summary>
        public void Dispose()
        {
            _TeamsSbaServiceChecksTimer.Stop();
            log.Info("AlarmsManager: Stopped timer for Teams SBA service checks");
        }
        public void Init()
        {
            log.Info("AlarmsManager: Init starts");
            // Any missing alarm entry aborts Init, and that is what lets the handlers below index
            // AdminAlarms directly.
            if (!ReadAdminMonitorConfig())
            {
                throw new Exception("AlarmsManager: Read admin monitor config failed!");
            }

            // The interval is configured in seconds, so 30 becomes 30000 ms. Setting Enabled
            // already starts the timer, and the later Start call only confirms it.
            _TeamsSbaServiceChecksTimer = new System.Timers.Timer(AppConfig.Instance.SystemConfig.teamsSbaServiceCheckTimerIntSec * 1000);
            _TeamsSbaServiceChecksTimer.Enabled = true;
            _TeamsSbaServiceChecksTimer.Elapsed += TeamsSbaServiceCheckTimerElapsed;
            _TeamsSbaServiceChecksTimer.Start();
            // Posted last and in the background, after the config that holds RestartUrl has been
            // loaded.
            SendRestartEvent();
            log.Info("AlarmsManager: Init ends");
        }

        /// <summary>
        /// Returns the live list, not a copy; UpdateActiveAlarmsList changes it under
        /// lock(_activeAlarms), so a caller enumerating it needs the same lock.
        /// </summary>
        public List<ActiveAlarm> GetActiveAlarms()
        {
            return _activeAlarms;
        }

        private bool ReadAdminMonitorConfig()
        {
            log.Info("AlarmsManager: ReadAdminMonitorConfig");
            bool retVal = true;

            String alarmsConfigFullPath = "";
            try
            {
                // Relative to the process working directory, not the executable's folder.
                alarmsConfigFullPath = Path.Combine(System.Environment.CurrentDirectory, _alarmsConfigPath);
                using (StreamReader sr = new StreamReader(alarmsConfigFullPath))
                {
                    String jsonObject = sr.ReadToEnd();
                    _adminMonitor = JsonConvert.DeserializeObject<OvocConfig>(jsonObject);
                }
                log.Info("AlarmsManager: ReadAdminMonitorConfig succeed.");
            }
            catch (Exception e)
            {
                log.Error("AlarmsManager: ReadAdminMonitorConfig failed to read admin monitor file {0}, {1}", alarmsConfigFullPath, e.Message);
                // A missing or unreadable file, or invalid JSON, ends here and returns false.
                return false;
            }

            // The loop keeps going after a miss so that every absent alarm type is logged in one
            // pass.
            foreach (TeamsSbaAlarmType type in Enum.GetValues(typeof(TeamsSbaAlarmType)))
            {
                AlarmConfig alarmConfig = null;
                if (!(_adminMonitor.AdminAlarms.TryGetValue(type, out alarmConfig)))
                {
                    log.Error("AlarmsManager: ReadAdminMonitorConfig failed to find configuration for alarm {0}", type.ToString());
                    retVal = false;
                }
                else
                {
                    log.Info("AlarmsManager: ReadAdminMonitorConfig alarm {0} is {1}.", type.ToString(), alarmConfig.IsOn ? "Enabled" : "Disabled");
                }
            }
            return retVal;
        }

        private void HandleTeamsSbaServiceStatus()
        {
            // Direct indexing relies on Init having checked that both keys exist.
            AlarmConfig statusAlarmCfg = _adminMonitor.AdminAlarms[TeamsSbaAlarmType.TeamsSbaStatus];
            AlarmConfig stateAlarmCfg = _adminMonitor.AdminAlarms[TeamsSbaAlarmType.TeamsSbaState];
            if (!statusAlarmCfg.IsOn && !stateAlarmCfg.IsOn)
            {
                //no point in checking the TeamsSbaService service
                return;
            }
            // A fresh controller is built and disposed on every poll, so no state is carried
            // between polls.
            using (var controller = new TeamsSbaServiceController(new AuthUsersManager()))
            {
                try
                {
                    // Blocks the timer thread until the state call completes; a failure surfaces
                    // as an exception caught below and leaves both alarm states unchanged.
                    TeamsSbaServiceStateResponse response = controller.GetState().Result;

                    if (statusAlarmCfg.IsOn)
                    {
                        log.Info("AlarmsManager: HandleTeamsSbaServiceStatus status {0}.", response.status);
                        // An empty placeholder makes HandleAlarm put the status string itself into
                        // the alarm text.
                        HandleAlarm(response.status, statusAlarmCfg, TeamsSbaAlarmType.TeamsSbaStatus, "");
                    }
                    if (stateAlarmCfg.IsOn)
                    {
                        log.Info("AlarmsManager: HandleTeamsSbaServiceStatus state {0}.", response.state);
                        HandleAlarm(response.state, stateAlarmCfg, TeamsSbaAlarmType.TeamsSbaState, "");
                    }
                }
                catch (Exception e)
                {
                    log.Error("AlarmsManager: HandleTeamsSbaServiceStatus failed to get status from Teams SBA service err = {0} ", e.Message);
                }
            }
        }

        public void HandleTeamsSbaServiceAccess(bool bHasAccess)
        {
            AlarmConfig alarmCfg = _adminMonitor.AdminAlarms[TeamsSbaAlarmType.TeamsSbaNotResponding];
            if (!alarmCfg.IsOn)
            {
                //we don't need to update TeamsSbaService access
                return;
            }
            // A bool value compares as "True" or "False" under Diff or Equal thresholds, while
            // Above or Below would fail to unbox it as int.
            HandleAlarm(bHasAccess, alarmCfg, TeamsSbaAlarmType.TeamsSbaNotResponding);
        }

        public void HandleTeamsSbaSettingsFailure(String error)
        {
            AlarmConfig alarmCfg = _adminMonitor.AdminAlarms[TeamsSbaAlarmType.TeamsSbaSettings];
            if (!alarmCfg.IsOn)
            {
                return;
            }
            // Under a HasError condition, a null error keeps the default severity, while a
            // non-null error takes the threshold severity and is inserted into the text.
            HandleAlarm(error, alarmCfg, TeamsSbaAlarmType.TeamsSbaSettings);

        }

        /// <summary>
        /// Turns a value into a severity in three steps: start at Cleared, replace it with
        /// DefaultSeverity if that parses, then apply thresholds. Event alarms are always sent, and
        /// other alarm types are sent only when the severity differs from the last one stored for
        /// that type.
        /// </summary>
        private void HandleAlarm(object value, AlarmConfig alarmConfig, TeamsSbaAlarmType eAlarmType, string textPlaceHolder = "")
        {
            log.Debug("AlarmsManager: HandleAlarm {0}", eAlarmType.ToString());
            ESeverityType severity = ESeverityType.Cleared;
            string text = alarmConfig.Text;
            bool bCondSucceed = false;

            if (alarmConfig.DefaultSeverity != null)
            {
                try
                {
                    // Enum.Parse matches the member name case-sensitively and also accepts numeric
                    // text; an unknown name is logged and leaves the severity at Cleared.
                    severity = (ESeverityType)Enum.Parse(typeof(ESeverityType), alarmConfig.DefaultSeverity);
                }
                catch (ArgumentException)
                {
                    log.Error("AlarmsManager: HandleAlarm {0}, '{1}' is not valid alarm severity", eAlarmType.ToString(), alarmConfig.DefaultSeverity);
                }
            }

            // Above and Below check every threshold, while the other conditions stop after the
            // first one.
            foreach (AdminThresholdAndSeverity threshold in alarmConfig.ThresholdAndSeverityList)
            {
                switch (alarmConfig.AlertWhen)
                {
                    case AlarmAlertCond.Above:
                        {
                            // A threshold that is not an integer throws FormatException, and a
                            // value that is not a boxed int throws InvalidCastException; neither
                            // is caught here.
                            int maxVal = Int32.Parse(threshold.Threshold);
                            int action = (int)value;
                            // Keeps the highest ESeverityType value among the matched thresholds
                            // and the default. For thresholds 30→A and 60→B with A<B, a value of
                            // 45 matches only 30 and gives A, while a value of 70 matches both and
                            // B wins.
                            if ((action > maxVal) && (severity < threshold.Severity))
                            {
                                severity = threshold.Severity;
                            }
                        }
                        break;
                    case AlarmAlertCond.Below:
                        {
                            int minVal = Int32.Parse(threshold.Threshold);
                            int action = (int)value;
                            if ((action < minVal) && (severity < threshold.Severity))
                            {
                                severity = threshold.Severity;
                            }
                        }
                        break;
                    case AlarmAlertCond.Diff:
                        // Compares text, so the threshold must be written in the value's ToString
                        // form, for example "True" for a bool.
                        if (value.ToString() != threshold.Threshold)
                        {
                            severity = threshold.Severity;
                        }
                        bCondSucceed = true;
                        break;
                    case AlarmAlertCond.Equal:
                        if (value.ToString().Equals(threshold.Threshold))
                        {
                            severity = threshold.Severity;
                        }
                        bCondSucceed = true;
                        break;
                    case AlarmAlertCond.HasError:
                        if (value != null)
                        {
                            severity = threshold.Severity;
                            // Only this branch fills the config text with the value; the other
                            // branches keep the raw config text for the formatting below.
                            text = string.Format(alarmConfig.Text, value.ToString());
                        }
                        bCondSucceed = true;
                        break;
                }
                // Diff, Equal and HasError set this flag, so only the first list entry is ever
                // applied for them.
                if (bCondSucceed)
                {
                    break;
                }
            }
            if (alarmConfig.Type == AlarmType.Event)
            {
                // Send an event, and don't change the state of the alarm
                string eventText = string.Format(text, (textPlaceHolder != "") ? textPlaceHolder : Convert.ToString(value));
                // Convert.ToString turns a null value into an empty string, so the text still
                // formats when there is no value.
                SendAlarm(alarmConfig.MibName, alarmConfig.Type, severity, eventText, alarmConfig.Source);
                log.Info("AlarmsManager:HandleAlarm send event {0} with severity {1}", eAlarmType.ToString(), severity);

            }
            else
            {
                //Check if there is a transition of alarm state 
                if (severity != _alarmStates[(int)eAlarmType])
                {
                    // The state is stored before sending, so a repeated identical evaluation sends
                    // nothing even if the post later fails.
                    _alarmStates[(int)eAlarmType] = severity;
                    string alarmText = string.Format(text, (textPlaceHolder != "") ? textPlaceHolder : Convert.ToString(value));
                    SendAlarm(alarmConfig.MibName, alarmConfig.Type, severity, alarmText, alarmConfig.Source);
                    log.Info("AlarmsManager:HandleAlarm send alarm {0} with severity {1}", eAlarmType.ToString(), severity);
                }
            }
        }
       
        /// <summary>
        /// Always returns true. The HTTP post runs on a thread-pool task whose result is discarded,
        /// and the active list is updated right away whether or not delivery succeeds.
        /// </summary>
        private bool SendAlarm(string mibName, AlarmType type, ESeverityType eSeverity, string text, string source)
        {
            //This is the single point of sending alarms to OvocClient, hence we need to update the active alarms list.
            ActiveAlarm activeAlarm = new ActiveAlarm();
            // Local time in the current culture's default format.
            activeAlarm.AlarmTime = DateTime.Now.ToString();
            activeAlarm.IsBoardAlarm = false;
            activeAlarm.Name = mibName;
            activeAlarm.Severity = eSeverity;
            activeAlarm.Source = source;
            activeAlarm.Text = text;
            activeAlarm.Type = type.ToString();

            ActiveAlarmsResponse alarms = new ActiveAlarmsResponse();
            alarms.Alarms.Add(activeAlarm);

            string UrlToSend = _adminMonitor.SendAlarmUrl;
            string method = MethodPost;
            string body = JsonConvert.SerializeObject(alarms);
            Task.Run(() => { return SendRestRequest(UrlToSend, method, body); });
            UpdateActiveAlarmsList(activeAlarm);
            return true;
        }

        /// <summary>
        /// Matches by Name, and a stored entry with a different non-null Source counts as a
        /// separate alarm, while a stored null Source matches any source. A Cleared match is
        /// removed, and a raised match is left as it is, so a move between two raised severities
        /// does not update the stored entry. An unmatched Cleared alarm is only logged, and an
        /// unmatched raised alarm is appended.
        /// </summary>
        private void UpdateActiveAlarmsList(ActiveAlarm newAlarm)
        {
            bool bFound = false;
            lock (_activeAlarms)
            {
                foreach (var alarm in _activeAlarms)
                {
                    if (alarm.Name.Equals(newAlarm.Name))
                    {
                        // NOTE:
                        // OVOC client added a notion of uniqueifers alarms using the source as the differentiator
                        //
                        if ((alarm.Source != null) && (!alarm.Source.Equals(newAlarm.Source)))
                        {
                            //allow duplication since alarm.Source and alarmLine.Source are different
                            continue;
                        }
                        bFound = true;
                        if (newAlarm.Severity == ESeverityType.Cleared)
                        {
                            // Removing during foreach works here only because the loop breaks at
                            // once, before the enumerator advances and would throw.
                            _activeAlarms.Remove(alarm);
                            break;
                        }
                        log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} is duplication", alarm.Name, alarm.Source);
                        return;
                    }

                }

                if (!bFound)
                {
                    if (newAlarm.Severity == ESeverityType.Cleared)
                    {
                        //we need to reset an existing alarm state !!!
                        log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} cleared arrived for missing alarm.", newAlarm.Name, newAlarm.Source);

                    }
                    else
                    {
                        _activeAlarms.Add(newAlarm);
                    }
                }
            }
        }
        private void SendRestartEvent()
        {
            string UrlToSend = _adminMonitor.RestartUrl;
            string method = MethodPost;
            // An empty body is not null, so SendRestRequest still posts it with a JSON content
            // type and a Content-Length of 0.
            string body = "";
            Task.Run(() => { return SendRestRequest(UrlToSend, method, body); });
        }
        private void TeamsSbaServiceCheckTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first keeps polls from overlapping when a check outlasts the interval, and
            // restarting afterwards times the next poll from the end of this one.
            _TeamsSbaServiceChecksTimer.Stop();
            HandleTeamsSbaServiceStatus();
            _TeamsSbaServiceChecksTimer.Start();
        }

        /// <summary>
        /// Turns license state into a day count for the ProductLicense thresholds, with the date as
        /// the text placeholder.
        /// </summary>
        public void LicenseChanged(bool bHasLicense, DateTime expirationDate)
        {
            AlarmConfig alarmCfg = _adminMonitor.AdminAlarms[TeamsSbaAlarmType.ProductLicense];
            if (!alarmCfg.IsOn)
            {
                return;
            }
            Int32 days = 0;
            if (bHasLicense)
            {
                // Whole days left, truncated toward zero: 10.7 days gives 10, and an expiry 2.5
                // days in the past gives -2.
                days = (Int32)(expirationDate - DateTime.Now).TotalDays;
            }
            else
            {
                // Without a license the count stays 0 and the placeholder shows the current time.
                expirationDate = DateTime.Now;
            }

            HandleAlarm(days, alarmCfg, TeamsSbaAlarmType.ProductLicense, expirationDate.ToString());
        }

        public void SendInuseCertListToOvocAgent(string newclientCertificateThumbprints, string newCommonName)
        {
            // Skips the whole send unless the system config enables useCertWhiteList.
            if (!(AppConfig.Instance.SystemConfig.useCertWhiteList))
            {
                log.Info("AlarmsManager:SendInuseCertListToOvocAgent not supported by configuration value 'useCertWhiteList'");
                //nothing to do
                return;
            }
            log.Info("AlarmsManager:SendInuseCertListToOvocAgent start");
            // The object returned here is serialized as the POST body.
            var request = SelfSignedCertificateConfig.PrepareInuseCertThumbprint(newclientCertificateThumbprints, newCommonName);
            string UrlToSend = _adminMonitor.CertWhiteListUrl;
            string method = MethodPost;
            string body = JsonConvert.SerializeObject(request);
            Task.Run(() => { return SendRestRequest(UrlToSend, method, body); });
        }
        /// <summary>
        /// Runs synchronously, and callers wrap it in Task.Run. It returns "" when sending is
        /// disabled in the config, the response body when a response is read, and null when any
        /// exception occurs, because every exception is caught and only logged.
        /// </summary>
        private string SendRestRequest(string url, string method, string body, string cred = null)
        {
            if (!_adminMonitor.SendRequests)
            {
                log.Info("AlarmsManager:SendRestRequest SendRequest is disabled !!!!!!");
                return "";
            }
            int error = 0;
            HttpStatusCode status = HttpStatusCode.OK;
            String responseJson = null;

            try
            {
                WebRequest request = WebRequest.Create(url);
                request.Method = method;

                // cred is copied verbatim into the Authorization header, so it must already
                // include the scheme.
                if (cred != null)
                {
                //HTTP and basic
                    request.Headers[HttpRequestHeader.Authorization] = cred; 
                }
                log.Info("AlarmsManager:SendRestRequest Sending HTTP {0} Request: {1}", method, url);

                // The body is sent as UTF-8 bytes, and ContentLength counts bytes rather than
                // characters.
                if (body != null)
                {
                    // Create POST data and convert it to a byte array.
                    byte[] byteArray = Encoding.UTF8.GetBytes(body);

                    // Set the ContentType property of the WebRequest.
                    request.ContentType = "application/json";

                    // Set the ContentLength property of the WebRequest.
                    request.ContentLength = byteArray.Length;

                    // Get the request stream.
                    Stream dataStream = request.GetRequestStream();

                    // Write the data to the request stream.
                    dataStream.Write(byteArray, 0, byteArray.Length);

                    // Close the Stream object.
                    dataStream.Close();

                    log.Debug("AlarmsManager:SendRestRequest: The content of the request: {0}", body);
                }

                //Default validation
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

                // get the response.
                WebResponse response = request.GetResponse();

                // Error statuses that make GetResponse throw are handled in the WebException
                // branch instead; this branch sees the remaining statuses.
                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    log.Info("AlarmsManager:SendRestRequest Response Status Code is OK and StatusDescription is: {0}",
                                  ((HttpWebResponse)response).StatusDescription);
                }
                else
                {
                    log.Warn("AlarmsManager:SendRestRequest Request failed: {0}", ((HttpWebResponse)response).StatusDescription);
                    error = 1;
                    status = ((HttpWebResponse)response).StatusCode;
                }

                // Get the stream containing all content returned by the requested server.
                Stream responseStream = response.GetResponseStream();

                // Open the stream using a StreamReader for easy access.
                StreamReader reader = new StreamReader(responseStream);

                // Read the requested content. 
                responseJson = reader.ReadToEnd();
                if (responseJson != "")
                {
                    log.Debug("AlarmsManager:SendRestRequest The content of the response: {0}", responseJson);
                }

                // Cleanup the streams and the response.
                reader.Close();
                responseStream.Close();
                response.Close();
            }
            catch (WebException wex)
            {
                error = 1;
                log.Warn("AlarmsManager:SendRestRequest A problem occured while accessing {0}: {1}", url, wex.Message);
                // Present only when the server answered; for connection failures it is null.
                HttpWebResponse errResp = wex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    log.Error("AlarmsManager:SendRestRequest Server responded with status code: {0} ", errResp.StatusCode);
                }
                wex.Response?.Close();
            }
            catch (Exception ex)
            {
                error = 1;
                log.Warn("AlarmsManager:SendRestRequest The following Exception was raised: {0}", ex.Message);
            }

            return responseJson;
        }
        /// <summary>
        /// Accepts a server certificate only when the platform reported SslPolicyErrors.None, so
        /// validation failures are still rejected.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Null until Init loads the config, and every handler reads it.
        /// </summary>
        private OvocConfig _adminMonitor;
        /// <summary>
        /// Last severity sent for each alarm type; Event alarms never touch it.
        /// </summary>
        private ESeverityType[] _alarmStates;
        /// <summary>
        /// Relative path that is joined with the working directory.
        /// </summary>
        private static string _alarmsConfigPath = "Config/OvocConfig.json";
        /// <summary>
        /// Static, and also serves as the lock object for its own updates.
        /// </summary>
        private static List<ActiveAlarm> _activeAlarms;
        /// <summary>
        /// Created in Init and null before that.
        /// </summary>
        private System.Timers.Timer _TeamsSbaServiceChecksTimer;
        private static string MethodPost = "POST";
     
    }//end class

}
