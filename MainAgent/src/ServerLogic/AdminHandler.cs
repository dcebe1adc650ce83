/*
 * Polls an administration REST service on a self-rescheduling timer and turns its replies into
 * stored settings, an SNMP value and alarms. Init reads the stored product type, starts the timer,
 * and runs one-off background fetches of the admin alarm list and the certificate white list. Each
 * timer tick fetches admin info, saves serial number, version and product type, and publishes a
 * system description MIB value. The three fetches share _hasAlarm, so the first failure raises one
 * unreachable alarm and the next successful request from any of them clears it. Alarms and events
 * reported by the service are routed to AlarmsHandler or EventsHandler.
 */
using MainAgent.Config;
using MainAgent.Model.Cache;
using MainAgent.Model.Rest;
using MainAgent.RestApiClient;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using Newtonsoft.Json;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace MainAgent.ServerLogic
{
    internal class AdminHandler
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created lazily by Instance with double-checked locking; volatile keeps the unlocked
        /// check from seeing a partly constructed object.
        /// </summary>
        private static volatile AdminHandler _instance = null;
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Drives GetAdminInfo. Its interval switches between the configured refresh interval after
        /// a successful request and ServerLogicDefs.TimerRefreshOnError after a failure.
        /// </summary>
        private System.Timers.Timer _refreshTimer;
        //members
        private bool _hasAlarm = false;
        /// <summary>
        /// Used in the unreachable-alarm text and as that alarm's product argument; seeded from the
        /// database in Init and replaced by each parsed admin info reply.
        /// </summary>
        private string _productType = "";

        public static AdminHandler Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from building two instances.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("AdminHandler: Starting...");
                                _instance = new AdminHandler();
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "AdminHandler: Error");
                                // _instance was never assigned, so a later access tries
                                // construction again.
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Init must have run first, since it creates the timer that is stopped here.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _refreshTimer.Stop();
                log.Info("AdminHandler: Stopped timer for sending Admin info requests");
            }
        }

        public void Init()
        {
            // A 1 ms first interval makes the first admin info poll happen almost at once;
            // GetAdminInfo then replaces it with the normal or error interval.
            _refreshTimer = new System.Timers.Timer(1.0f);
            _refreshTimer.Enabled = true;

            _refreshTimer.Elapsed += new ElapsedEventHandler(RefreshTimerElapsed);

            _refreshTimer.Start();

            // Loaded before any request so that alarms raised before the first successful admin
            // info reply carry the last stored product type.
            _productType = DBUtils.GetSettingByName(DbDefs.ProductTypeKey);

            // Alarms and the certificate white list are fetched only this once, on thread-pool
            // threads, while admin info keeps being polled by the timer.
            Task.Run(() => { GetAlarmsFromAdmin(); });
            Task.Run(() => { GetCertWhiteListFromAdmin(); });
        }


        /// <summary>
        /// Runs on each timer tick while the timer is stopped. A failed request sets the error
        /// retry interval, raises the unreachable alarm if it is not already raised, and returns; a
        /// successful one clears that alarm and restores the configured interval before parsing.
        /// </summary>
        private void GetAdminInfo()
        {
            log.Info("AdminHandler: Start GetAdminInfo from Application");

            // Send GET request to the application
            string url = String.Format(ServerLogicDefs.UrlRequestForAdminInfo,
                                       AppConfig.Instance.SystemConfig.adminAccessUrl,
                                       AppConfig.Instance.SystemConfig.adminAccessAtt);
            string method = RestApiDefs.MethodGet;
            string parameters = null;
            string adminReply = null;
            try
            {
                adminReply = RestApiAccess.SendRestRequest(url, method, parameters);

                // Clears only when one of the fetches raised the alarm, so each outage produces
                // one raise and one clear.
                if(_hasAlarm)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, RestModel.Model.ESeverityType.Cleared, string.Format(SnmpDefs.ManEnvUnreachableAlarmTextAdmin, _productType), _productType);
                    _hasAlarm = false;
                }
                _refreshTimer.Interval = AppConfig.Instance.SystemConfig.adminRefreshInterval;

            }
            catch (Exception e)
            {
                log.Error(e, "AdminHandler: Retrieving admin info failed. Server response:'{0}'", adminReply);
                // Retry sooner while the service is unreachable.
                _refreshTimer.Interval = ServerLogicDefs.TimerRefreshOnError;
                if (!_hasAlarm)
                {                 
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), string.Format(SnmpDefs.ManEnvUnreachableAlarmTextAdmin, _productType), _productType);
                    _hasAlarm = true;
                }
                return;
            }

            AdminInfo adminInfo = null;
            try
            {
                // A reply of JSON null deserializes to null, which fails on the SerialNum check
                // below and is logged by the same catch as bad JSON.
                adminInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<AdminInfo>(adminReply);

                if ((adminInfo.SerialNum == null) || (adminInfo.SerialNum.Length == 0))
                {
                    log.Error("AdminHandler: Invalid serial number in reponse");
                    // Overrides the normal interval set after the request, so a reply without a
                    // serial number is retried at the error rate; version and product type are
                    // still saved below.
                    _refreshTimer.Interval = ServerLogicDefs.TimerRefreshOnError;
                }
                else
                {
                    DbUtilsWrapper.SaveSetting(DbDefs.SerialNumberKey, adminInfo.SerialNum, Model.DBObjects.SettingType.License);
                }

                // Product version always exists (eventhough it might be null string
                DbUtilsWrapper.SaveSetting(DbDefs.ProductVerKey, adminInfo.ProductVer, Model.DBObjects.SettingType.Other);

                // Product type always exists (eventhough it might be null string
                DbUtilsWrapper.SaveSetting(DbDefs.ProductTypeKey, adminInfo.ProductType, Model.DBObjects.SettingType.Other);

                // From here on, AlarmsHandler and this class's own unreachable alarms both use the
                // product type just reported.
                AlarmsHandler.Instance.UpdateProductType(adminInfo.ProductType);
                _productType = adminInfo.ProductType;

                // The system description combines the configured group with the reported product
                // version.
                string sysDescrVal = String.Format(SnmpDefs.SysDescrText, AppConfig.Instance.SystemConfig.ovocGroup, adminInfo.ProductVer);
                SnmpEngine.Instance.SetMibValue(SnmpDefs.SysDescrMib, sysDescrVal);
            }
            catch (Exception e)
            {
                log.Error(e,"AdminHandler: Retrieving admin info failed. Invalid JSON format '{0}'", adminReply);
            }
        }

        /// <summary>
        /// Called once from Init. It uses the same unreachable-alarm handling as GetAdminInfo but
        /// leaves the timer alone; any exception from parsing or from HandleAdminAlarms is logged
        /// as a JSON format error.
        /// </summary>
        private void GetAlarmsFromAdmin()
        {
            log.Info("AdminHandler: Start GetAlarmsFromAdmin ");

            string url = String.Format(ServerLogicDefs.UrlRequestForAdminAlarm,
                                       AppConfig.Instance.SystemConfig.adminAccessUrl,
                                       AppConfig.Instance.SystemConfig.adminAccessAtt);
            string method = RestApiDefs.MethodGet;
            string parameters = null;
            string adminReply = null;
            try
            {
                adminReply = RestApiAccess.SendRestRequest(url, method, parameters);
                if (_hasAlarm)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, RestModel.Model.ESeverityType.Cleared, string.Format(SnmpDefs.ManEnvUnreachableAlarmTextAdmin, _productType), _productType);
                    _hasAlarm = false;
                }
            }
            catch (Exception e)
            {
                log.Error(e, "AdminHandler: Retrieving admin alarms failed. Server response:'{0}'", adminReply);
                if(!_hasAlarm)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), string.Format(SnmpDefs.ManEnvUnreachableAlarmTextAdmin, _productType), _productType);
                    _hasAlarm = true;
                }
                
                return;
            }

            AdminAlarms alarms = null;
            try
            {
                alarms = Newtonsoft.Json.JsonConvert.DeserializeObject<AdminAlarms>(adminReply);
                HandleAdminAlarms(alarms);
            }
            catch (Exception e)
            {
                log.Error(e,"AdminHandler: Retrieving admin alarms failed. Invalid JSON format '{0}'", adminReply);
            }
        }

        /// <summary>
        /// Called once from Init. A failed request is only logged and raises no alarm, but a
        /// successful one still clears an alarm raised by another fetch. Each entry of the returned
        /// list is passed to ClientAgentHandler in list order.
        /// </summary>
        private void GetCertWhiteListFromAdmin()
        {
            log.Info("AdminHandler: Start GetCertWhiteListFromAdmin ");

            string url = String.Format(ServerLogicDefs.UrlRequestForAdminCertWhiteList,
                                       AppConfig.Instance.SystemConfig.adminAccessUrl,
                                       AppConfig.Instance.SystemConfig.adminAccessAtt);
            string method = RestApiDefs.MethodGet;
            string parameters = null;
            string adminReply = null;
            try
            {
                adminReply = RestApiAccess.SendRestRequest(url, method, parameters);
                if (_hasAlarm)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm, RestModel.Model.ESeverityType.Cleared, string.Format(SnmpDefs.ManEnvUnreachableAlarmTextAdmin, _productType), _productType);
                    _hasAlarm = false;
                }
            }
            catch (Exception e)
            {
                log.Error(e, "AdminHandler: Retrieving admin certificate white list failed. Server response:'{0}'", adminReply);
                return;
            }

            List<CertWhiteListRequest> certWhiteList = null;
            try
            {
                certWhiteList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CertWhiteListRequest>>(adminReply);
            }
            catch (Exception e)
            {
                log.Error(e, "AdminHandler: Retrieving admin certificate white list failed. Invalid JSON format '{0}'", adminReply);
            }
            // Reached when parsing threw or the reply was JSON null.
            if (certWhiteList == null)
            {
                return;
            }
            foreach (CertWhiteListRequest request in certWhiteList)
            {
                ClientAgentHandler.Instance.SetCertificateWhiteList(request);
            }
        }

        private void RefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("AdminHandler: Refresh Timer has elapsed. Sending admin info requests");
            // Stopping around the work keeps ticks from overlapping while a slow request runs, and
            // the Start afterwards makes the next tick come one full interval, as just set by
            // GetAdminInfo, after this one finishes.
            _refreshTimer.Stop();

            GetAdminInfo();

            _refreshTimer.Start();
        }

        internal void LicenseRefresh()
        {
            log.Info("AdminHandler: Send license refresh request to Application");
        }

        /// <summary>
        /// Applies each alarm or event from the service. Match is Name followed by Source; for
        /// example, Name "Disk" and Source "A1" give "DiskA1". Together with the FQDN, Match
        /// identifies the active alarm to update or remove. The FQDN is AdminFqdn unless the
        /// component equals OvocConnectorFqdn.
        /// </summary>
        internal void HandleAdminAlarms(AdminAlarms alarms)
        {
            log.Info("AdminHandler: Handling admin alarms");

            foreach (AdminAlarm alarm in alarms.Alarms)
            {
                string fqdn = ServerLogicDefs.AdminFqdn;
                if (alarm.Component == ServerLogicDefs.OvocConnectorFqdn)
                {
                    fqdn = ServerLogicDefs.OvocConnectorFqdn;
                }
                string match = alarm.Name;
                if(alarm.Source != null)
                {
                    match += alarm.Source;
                }
                // The comparison is case-sensitive; any type other than exactly "Alarm" is handled
                // as an event.
                bool isAlarm = (alarm.Type == "Alarm");
                log.Info("AdminHandler: HandleAdminAlarms {0} {1}/{2} {3} at {4}", alarm.Type, alarm.Name, alarm.Source ?? "", alarm.Severity,  alarm.AlarmTime.ToString());
                // Only alarms can be cleared; a cleared event is logged and dropped.
                if (alarm.Severity == RestModel.Model.ESeverityType.Cleared)
                {
                    if(isAlarm)
                    {
                        AlarmsHandler.Instance.RemoveActiveAlarm(match, fqdn);
                    }
                    else
                    {
                        log.Error("AdminHandler: HandleAdminAlarms Event arrived with wrong severity {0}", alarm.Severity.ToString());
                    }
                }
                else
                {
                    TrapData trapData = new TrapData();
                    trapData.AdditionalInfo1 = alarm.AdditionalInfo1 ?? "";
                    DateTime alarmTime;
                    // An unparseable time falls back to the local current time so that the alarm
                    // is still forwarded.
                    if (DateTime.TryParse(alarm.AlarmTime, out alarmTime))
                    {
                        trapData.dateTime = alarmTime;
                    }
                    else
                    {
                        log.Error("AdminHandler: HandleAdminAlarms wrong date time format {0}", alarm.AlarmTime);
                        trapData.dateTime = System.DateTime.Now;
                    }
                    trapData.IsAlarm = isAlarm;
                    trapData.IsSBC = alarm.IsBoardAlarm;
                    trapData.Name = alarm.Name;
                    trapData.Severity = alarm.Severity;
                    // AlarmsHandler and EventsHandler put the product type before the source
                    // when they send the alarm or event on.
                    trapData.Source = alarm.Source != null ? alarm.Source : "";
                    trapData.Text = alarm.Text;
                    trapData.Type = Model.Cache.EAlarmType.other;
                    // UniqID and SourceId are set to -1 for every alarm from this service.
                    trapData.UniqID = -1;
                    trapData.AdditionalInfo2 = "";
                    trapData.Component = alarm.Component;
                    trapData.SourceId = -1;
                    trapData.Fqdn = fqdn;
                    trapData.Match = match;
                    
                    // Alarms go to the active-alarm store keyed by Match and Fqdn; events are
                    // forwarded one at a time.
                    if(trapData.IsAlarm)
                    {
                        AlarmsHandler.Instance.AddOrUpdateAlarm(trapData);
                    }
                    else
                    {
                        EventsHandler.Instance.HandleSingleEvent(trapData);
                    }
                }
            }
        }
    }
}
