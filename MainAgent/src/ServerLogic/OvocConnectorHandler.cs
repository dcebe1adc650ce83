/*
 * Keeps the agent in touch with a connector service that it reaches over REST at the configured
 * access URL. Init starts a keep-alive timer and three background tasks, which fetch alarms,
 * public settings and an assigned IP. Each JSON response goes to the settings database, the alarm
 * and event handlers, or the SNMP MIB. Every REST call shares the _hasAlarm flag: the first
 * failure raises one unreachable alarm, and the next success from any call clears it, so repeated
 * failures do not resend it. UpdatePublicOvocConnector adds or removes the connector's component
 * row and pushes settings to the connector.
 */
using System;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using MainAgent.RestApiClient;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.SnmpLayer;
using Newtonsoft.Json;
using NLog;
using System.Threading;
using MainAgent.Config;
using MainAgent.Model.Cache;
using MainAgent.Model.Rest;
using RestModel.Model;
using Timer = System.Timers.Timer;

namespace MainAgent.ServerLogic
{
    public class OvocConnectorHandler
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in Init with agentKAInterval as its interval. Its Elapsed handler runs on a
        /// thread-pool thread and calls SendKARequests on every tick.
        /// </summary>
        private Timer _keepAliveTimer;

        /// <summary>
        /// True while this class's unreachable alarm is raised. The Init tasks, the timer callback
        /// and UpdatePublicOvocConnector all read and write it, so a success in any of them clears
        /// an alarm raised by another.
        /// </summary>
        private bool _hasAlarm;

        /// <summary>
        /// The last ServiceUpTime reported by the ping. DateTime.MinValue means no ping has
        /// succeeded since Init.
        /// </summary>
        private DateTime _OvocConnectorServiceUpTime;


        public OvocConnectorHandler()
        {
        }

        /// <summary>
        /// Volatile, so a thread that checks _instance outside the lock sees a fully constructed
        /// object once another thread has published it.
        /// </summary>
        private static volatile OvocConnectorHandler _instance = null;
        private static object _syncRoot = new object();

        /// <summary>
        /// Double-checked locking creates the instance on first access only. If construction
        /// throws, the exception is logged and rethrown, and _instance stays null, so the next
        /// access tries again.
        /// </summary>
        public static OvocConnectorHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                            try
                            {
                                log.Info("OvocConnectorHandler: Starting...");
                                _instance = new OvocConnectorHandler();

                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "OvocConnectorHandler: Error");
                                throw;
                            }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Only stops the keep-alive timer, under the same lock used for creation. It relies on
        /// Init having created the timer first.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _keepAliveTimer.Stop();
                log.Info("OvocConnectorHandler: Stopped timer for sending KA");
            }
        }

        /// <summary>
        /// Starts the timer and then launches three tasks that run concurrently in no fixed order.
        /// Init returns true before they finish, so their outcome never reaches the caller.
        /// </summary>
        public bool Init()
        {
            // init timer for KA
            _keepAliveTimer = new Timer(AppConfig.Instance.SystemConfig.agentKAInterval);
            _keepAliveTimer.Enabled = true;
            _keepAliveTimer.Elapsed += KATimerElapsed;
            _keepAliveTimer.Start();
            // Starting from MinValue makes the first successful ping only record the uptime, with
            // no restart comparison.
            _OvocConnectorServiceUpTime = DateTime.MinValue;

            Task.Run(() =>
            {
                GetAlarmsFromOvocConnector();
            });

            Task.Run(() =>
            {
                GetInfoFromOvocConnector();
            });

            Task.Run(() =>
            {
                GetAssignedIpFromOvocConnector();
            });

            return true;
        }

        /// <summary>
        /// A non-empty OvocPublicIp ensures the connector has a component row, its topology cache
        /// entry and an SNMP topology row. An empty one removes all three. The settings are then
        /// POSTed to the connector, except when the IP is empty and no row existed. The method
        /// returns true even when that POST fails.
        /// </summary>
        public bool UpdatePublicOvocConnector(EmsSettingsModel emsSet)
        {
            bool succeeded = true;
            // A null OvocPublicIp also differs from string.Empty, so it takes this branch.
            if (emsSet.OvocPublicIp != string.Empty)
            {
                // need to add to private list
                var OC = DBUtils.GetComponentByFqdn(ServerLogicDefs.OvocConnectorFqdn);
                // If the row already exists, the database, cache and SNMP table are left as they
                // are, but the settings are still sent below.
                if (OC == null)
                {
                    OC = new Model.DBObjects.SystemComponents
                    {
                        fqdn = ServerLogicDefs.OvocConnectorFqdn,
                        ip_address = string.Empty,
                        name = ServerLogicDefs.OvocConnectorFqdn,
                        type = ServerLogicDefs.OvocConnectorFqdn
                    };

                    log.Info("OvocConnectorHandler: Init - add OvocConnector to database");

                    // add to database
                    DbUtilsWrapper.AddComponent(OC);

                    log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - update cache objects");

                    // update cach objects
                    TopologyHandler.Instance.LoadComponentsFromDB();

                    log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - add to topology SNMP table");

                    // add to snmp-topology table
                    OC = DBUtils.GetComponentByFqdn(ServerLogicDefs.OvocConnectorFqdn);
                    SnmpEngine.Instance.UpdateTopologyRow(OC);

                }
            }
            else
            {

                // need to remove from private list
                var OC = DBUtils.GetComponentByFqdn(ServerLogicDefs.OvocConnectorFqdn);
                if (OC != null)
                {
                    log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - remove from database");

                    // remove from database
                    DbUtilsWrapper.RemoveComponent(ServerLogicDefs.OvocConnectorFqdn);

                    log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - update cache objects");

                    // update cache objects
                    TopologyHandler.Instance.LoadComponentsFromDB();

                    log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - remove from topology SNMP table");

                    // remove from snmp-topology table
                    SnmpEngine.Instance.RemoveTopologyRow(OC.id);
                }
                else
                {
                    //add this for safety - we don't want to send anything if we are not sure connector is running !
                    succeeded = false;
                }
            }

            if (succeeded)
            {
                SetOvocConnectorInfo(emsSet);
            }
            else
            {
                log.Info("OvocConnectorHandler: UpdatePublicOvocConnector - connector not installed/running - don't update.");
            }

            return true;
        }

        public bool HandleAssignedIp(OvocControllerIp ipSettings)
        {
            DbUtilsWrapper.SaveSetting(DbDefs.AssignedIpKey, ipSettings.IpAddress, Model.DBObjects.SettingType.Other);
            log.Info("OvocConnectorHandler: HandleAssignedIp save assignedIp {0} ", ipSettings.IpAddress);

            String loginURL = DBUtils.GetSettingByName(DbDefs.LoginUrlKey);
            if (!string.IsNullOrEmpty(loginURL))
            {
                UriBuilder newUri = new UriBuilder(loginURL);
                newUri.Host = ipSettings.IpAddress;
                DbUtilsWrapper.SaveSetting(DbDefs.LoginUrlKey, newUri.Uri.ToString(), Model.DBObjects.SettingType.Other);
                log.Info("OvocConnectorHandler: HandleAssignedIp save loginUrl {0} ", newUri.Uri.ToString());
                SnmpEngine.Instance.SetMibValue(SnmpDefs.LoginUrlMib,newUri.Uri.ToString());
            }

            return true;
        }

        /// <summary>
        /// Makes one GET for the connector's alarms. A transport failure raises the unreachable
        /// alarm and stops there. A response that cannot be parsed or handled is only logged and
        /// raises no alarm.
        /// </summary>
        private void GetAlarmsFromOvocConnector()
        {
            log.Info("OvocConnectorHandler: Start GetAlarmsFromOvocConnector ");

            string adminRequest = String.Format(ServerLogicDefs.UrlRequestForOvocConnectorAlarm, AppConfig.Instance.SystemConfig.ovocConnectorAccessUrl);
            string method = RestApiDefs.MethodGet;
            string postBodyStr = null;
            string respBody = null;

            try
            {
                respBody = RestApiAccess.SendRestRequest(adminRequest, method, postBodyStr);

                if (_hasAlarm)
                {
                    // remove previous alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, ESeverityType.Cleared, SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = false;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: Retrieving admin alarms failed. Server response:'{0}'", respBody);

                if (!_hasAlarm)
                {
                    // send alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = true;
                }
                return;
            }

            AdminAlarms ocAlarms = null;
            try
            {
                // A body of "null" deserializes to null, so HandleOvocControllerAlarms then throws
                // and the error is logged here as invalid JSON.
                ocAlarms = JsonConvert.DeserializeObject<AdminAlarms>(respBody);
                HandleOvocControllerAlarms(ocAlarms);
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: Retrieving admin alarms failed. Invalid JSON format '{0}'", respBody);
            }
        }
        /// <summary>
        /// GETs the same info URL that SetOvocConnectorInfo POSTs to, and stores the public IP,
        /// user and password as EMS settings. Each save is checked on its own, so one failed save
        /// does not stop the others.
        /// </summary>
        private void GetInfoFromOvocConnector()
        {
            log.Info("OvocConnectorHandler: Start GetInfoFromOvocConnector ");

            string adminURL = String.Format(ServerLogicDefs.UrlRequestForOvocConnectorInfo, AppConfig.Instance.SystemConfig.ovocConnectorAccessUrl);
            string method = RestApiDefs.MethodGet;
            string postBodyStr = null;
            string respBody = null;

            try
            {
                respBody = RestApiAccess.SendRestRequest(adminURL, method, postBodyStr);

                if (_hasAlarm)
                {
                    // remove previous alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, ESeverityType.Cleared, SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = false;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: Retrieving connector info failed. Server response:'{0}'", respBody);

                if (!_hasAlarm)
                {
                    // send alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = true;
                }
                return;
            }

            OvocPublicInfo publicInfo = null;
            try
            {
                // If the result is null, reading PublicIP throws, and the error is reported by the
                // catch below as invalid JSON.
                publicInfo = JsonConvert.DeserializeObject<OvocPublicInfo>(respBody);
                if (DbUtilsWrapper.SaveSetting("OvocPublicIp", publicInfo.PublicIP, Model.DBObjects.SettingType.EMS) != ErrorCodes.Success)
                {
                    var msg = string.Format("Failed to save '{0}' in database", "OvocPublicIp");
                    log.Error("OvocConnectorHandler: GetInfoFromOvocConnector " + msg);
                }

                if (DbUtilsWrapper.SaveSetting("OvocPublicUser", publicInfo.WsUserName, Model.DBObjects.SettingType.EMS) != ErrorCodes.Success)
                {
                    var msg = string.Format("Failed to save '{0}' in database", "OvocPublicUser");
                    log.Error("OvocConnectorHandler: GetInfoFromOvocConnector " + msg);
                }
                if (DbUtilsWrapper.SaveSetting("OvocPublicPassword", publicInfo.WsPassword, Model.DBObjects.SettingType.EMS) != ErrorCodes.Success)
                {
                    var msg = string.Format("Failed to save '{0}' in database", "OvocPublicPassword");
                    log.Error("OvocConnectorHandler: GetInfoFromOvocConnector " + msg);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: Retrieving connector info failed. Invalid JSON format");
            }
        }

        /// <summary>
        /// Retries the GET until it succeeds, with no cap on attempts. The alarm is raised once, on
        /// the first failure. Deserialization and HandleAssignedIp sit outside the try, so their
        /// exceptions are not caught here and end the task started by Init.
        /// </summary>
        private void GetAssignedIpFromOvocConnector()
        {
            log.Info("OvocConnectorHandler: Start GetAssignedIpFromOvocConnector ");

            bool retry = true;
            int counter = 0;

            string adminURL = String.Format(ServerLogicDefs.UrlRequestForOvocConnectorAssignedIp, AppConfig.Instance.SystemConfig.ovocConnectorAccessUrl);
            string method = RestApiDefs.MethodGet;
            string postBodyStr = null;
            string respBody = null;

            while (retry)
            {
                try
                {
                    respBody = RestApiAccess.SendRestRequest(adminURL, method, postBodyStr);
                    if (_hasAlarm)
                    {
                        // remove previous alarm
                        AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, ESeverityType.Cleared, SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                        _hasAlarm = false;
                    }

                    retry = false;
                }
                catch (Exception ex)
                {
                    counter++;
                    // The wait grows linearly. The first failure waits 2 seconds, and the third
                    // waits 6 seconds, so the sleep is 6000 ms.
                    var timespan = (counter * 2);
                    log.Error(ex, "OvocConnectorHandler: Retrieving assigned ip failed Try again in {0} seconds. Server response:'{1}'", timespan, respBody);

                    if (!_hasAlarm)
                    {
                        // send alarm
                        AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                        _hasAlarm = true;
                    }

                    Thread.Sleep(timespan * 1000);
                }
            }

            OvocControllerIp assignedipInfo = null;

            assignedipInfo = JsonConvert.DeserializeObject<OvocControllerIp>(respBody);
            HandleAssignedIp(assignedipInfo);
        }

        /// <summary>
        /// Builds the body from emsSet plus the stored serial number and POSTs it to the info URL.
        /// It returns false when the request fails and true otherwise. The response body is not
        /// used.
        /// </summary>
        private bool SetOvocConnectorInfo(EmsSettingsModel emsSet)
        {
            log.Info("OvocConnectorHandler: Start GetAlarmsFromOvocConnector ");

            OvocPublicInfo requestBody = new OvocPublicInfo();
            requestBody.PublicIP = emsSet.OvocPublicIp;
            requestBody.WsUserName = emsSet.OvocPublicUser;
            requestBody.WsPassword = emsSet.OvocPublicPassword;

            requestBody.SerialNumber = DBUtils.GetSettingByName(DbDefs.SerialNumberKey);

            string adminRequest = String.Format(ServerLogicDefs.UrlRequestForOvocConnectorInfo, AppConfig.Instance.SystemConfig.ovocConnectorAccessUrl);
            string method = RestApiDefs.MethodPost;
            string postBodyStr = JsonConvert.SerializeObject(requestBody);
            string respBody = null;

            try
            {
                respBody = RestApiAccess.SendRestRequest(adminRequest, method, postBodyStr);

                if (_hasAlarm)
                {
                    // remove previous alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, ESeverityType.Cleared, SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = false;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: SetOvocConnectorInfo failed. Server response:'{0}'", respBody);

                if (!_hasAlarm)
                {
                    // send alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = true;
                }
                return false;
            }
            return true;
        }

        private void KATimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("OvocConnectorHandler: Keep Alive Timer has elapsed. Sending KA");
            SendKARequests();
        }

        /// <summary>
        /// Pings the connector, then compares the reported ServiceUpTime with the previous one to
        /// detect a service restart.
        /// </summary>
        private void SendKARequests()
        {


            log.Info("OvocConnectorHandler: Going to send KA to PublicOvocConnecter");

            string respBody = null;
            PingResponse pingInfo = null; ;
            try
            {
                //ping Ovoc Controller
                string pingUrl = string.Format(ServerLogicDefs.UrlRequestForOvocConnectorPing, AppConfig.Instance.SystemConfig.ovocConnectorAccessUrl);
                string method = RestApiDefs.MethodGet;
                string postBodyStr = null;
                respBody = RestApiAccess.SendRestRequest(pingUrl, method, postBodyStr);

                if (_hasAlarm)
                {
                    // remove previous alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, ESeverityType.Cleared, SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = false;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "OvocConnectorHandler: SetOvocConnectorInfo failed. ");
                if (!_hasAlarm)
                {
                    // send alarm
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), SnmpDefs.ManEnvUnreachableAlarmTextOvocConnector, ServerLogicDefs.OvocConnectorFqdn);
                    _hasAlarm = true;
                }
                return;
            }

            // This and the uptime check below are outside the try, so a malformed ping response
            // throws out of the timer callback instead of raising the alarm.
            pingInfo = JsonConvert.DeserializeObject<PingResponse>(respBody);

            // For example, a stored uptime of 10:00 and a new one of 10:05 has more ticks, so a
            // restart warning is logged. The value is then overwritten in every case.
            if (_OvocConnectorServiceUpTime != DateTime.MinValue)
            {
                if (_OvocConnectorServiceUpTime.Ticks < pingInfo.ServiceUpTime.Ticks)
                {
                    log.Warn("OvocConnectorHandler: SendKARequests detected restart of OvocConnector service existsUpTime={0} newUpTime={1}", _OvocConnectorServiceUpTime.ToString(), pingInfo.ServiceUpTime.ToString());
                }
            }

            _OvocConnectorServiceUpTime = pingInfo.ServiceUpTime;
        }

        /// <summary>
        /// For each entry, the match key is Name followed by Source when Source is not null, so
        /// Name "Disk" with Source "B1" gives "DiskB1". Only Type exactly "Alarm" counts as an
        /// alarm; anything else is an event. A cleared alarm is removed by key and connector FQDN,
        /// and a cleared event is only logged. Other entries become TrapData for the alarm or event
        /// handler. A null Alarms list throws at the foreach.
        /// </summary>
        internal void HandleOvocControllerAlarms(AdminAlarms alarms)
        {
            log.Info("OvocConnectorHandler: Handling admin alarms");
            foreach (var alarm in alarms.Alarms)
            {
                string matchStr = alarm.Name;
                if (alarm.Source != null)
                {
                    matchStr += alarm.Source;
                }
                bool isAlarm = alarm.Type == "Alarm" ? true : false;

                log.Info("OvocConnectorHandler: HandleOvocControllerAlarms {0} {1}/{2} {3} at {4}", alarm.Type, alarm.Name, alarm.Source ?? "", alarm.Severity, alarm.AlarmTime.ToString());

                if (alarm.Severity == ESeverityType.Cleared)
                {
                    //this is some kind of a fallback solution that is not perfect but at least we remove it to prevent blocking other id-matching.
                    if (isAlarm)
                    {
                        // A clear is matched against OvocConnectorFqdn, the same host a new alarm
                        // below is stored with.
                        AlarmsHandler.Instance.RemoveActiveAlarm(matchStr, ServerLogicDefs.OvocConnectorFqdn);
                    }
                    else
                    {
                        log.Error("OvocConnectorHandler: HandleOvocControllerAlarms Event arrived with wrong severity {0}", alarm.Severity.ToString());
                    }

                }
                else
                {
                    TrapData ocAlarm = new TrapData();
                    ocAlarm.AdditionalInfo1 = alarm.AdditionalInfo1 ?? "";
                    // TryParse follows the current culture, so whether a day or a month comes
                    // first in the sample format depends on it. A value that cannot be parsed
                    // falls back to the local current time.
                    DateTime dt;
                    // format 05/08/2015 14:36:17
                    if (DateTime.TryParse(alarm.AlarmTime, out dt))
                    {
                        ocAlarm.dateTime = dt;
                    }
                    else
                    {
                        log.Error("OvocConnectorHandler: HandleOvocControllerAlarms wrong date time format {0}", alarm.AlarmTime);
                        ocAlarm.dateTime = DateTime.Now;
                    }
                    ocAlarm.IsAlarm = isAlarm;
                    ocAlarm.IsSBC = alarm.IsBoardAlarm;
                    ocAlarm.Name = alarm.Name;
                    ocAlarm.Severity = alarm.Severity;
                    ocAlarm.Source = alarm.Source != null ? alarm.Source : "";
                    ocAlarm.Text = alarm.Text;
                    ocAlarm.Type = MainAgent.Model.Cache.EAlarmType.other;
                    ocAlarm.UniqID = -1;
                    ocAlarm.AdditionalInfo2 = "";
                    ocAlarm.Component = alarm.Component;
                    ocAlarm.SourceId = -1;
                    ocAlarm.Fqdn = ServerLogicDefs.OvocConnectorFqdn;
                    // This is the same key the cleared branch uses, so a later clear with the same
                    // Name and Source finds this alarm under the connector FQDN.
                    ocAlarm.Match = matchStr;

                    if (ocAlarm.IsAlarm)
                    {
                        AlarmsHandler.Instance.AddOrUpdateAlarm(ocAlarm);
                    }
                    else
                    {
                        EventsHandler.Instance.HandleSingleEvent(ocAlarm);
                    }
                }
            }
        }
    }
}
