using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using NLog;
using MainAgent.RestApiClient;
using MainAgent.Config;
using MainAgent.SnmpLayer;
using MainAgent.WebServerForAgents;
using MainAgent.Model.DBObjects;
using Newtonsoft.Json;
using RestModel.Model;
using System.Threading;
using MainAgent.Model.Rest;
using RestModel.Response;
using Timer = System.Timers.Timer;

namespace MainAgent.ServerLogic
{
    /// <summary>
    /// Keeps track of client agents on managed servers: pings them on a keep-alive timer, refreshes
    /// their system description on a second timer, and collects their active alarms once after
    /// startup. Per-agent reachability is kept in _components_status, keyed by fqdn, and is used
    /// only by the keep-alive path.
    /// </summary>
    public class ClientAgentHandler : IDisposable
    {
        #region Members

        Timer _keepAliveTimer;
        Timer _refreshTimer;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private string _credentials;
        /// <summary>
        /// Reachability per agent fqdn: true means reachable, false means an unreachable alarm has
        /// been sent. Timer callbacks run on pool threads, so overlapping keep-alive ticks can
        /// touch it at the same time.
        /// </summary>
        private ConcurrentDictionary<string, bool> _components_status;
        #endregion

        #region Properties

        private static volatile ClientAgentHandler _instance = null;
        private static object _syncRoot = new Object();

        public ClientAgentHandler()
        {
            _components_status = new ConcurrentDictionary<string, bool>();
        }

        public static ClientAgentHandler Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each creating one.
                // The volatile field makes the published instance visible to other threads.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("ClientAgentHandler: Starting...");

                                _instance = new ClientAgentHandler();
                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "ClientAgentHandler: Error");
                                throw;
                            }
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Only stops the timers and does not unhook their handlers. The timers are created in
        /// Init, so calling this before Init throws NullReferenceException.
        /// </summary>
        public void Dispose()
        {

            lock (_syncRoot)
            {

                _keepAliveTimer.Stop();
                log.Info("ClientAgentHandler: Stopped timer for sending KA");

                _refreshTimer.Stop();
                log.Info("ClientAgentHandler: Stopped timer for sending system info requests");

            }
        }

        #endregion
        /// <summary>
        /// Must run before any request method is used, because _credentials stays null until here.
        /// Calling it again creates new timers and leaves the earlier ones running.
        /// </summary>
        public void Init()
        {

            // The agent token is sent as a bearer credential on every request.
            _credentials = string.Format("{0} {1}", "bearer", WebServerDefs.AuthenticationToken);

            // The keep-alive interval is used directly as milliseconds, while the refresh interval
            // below is given in minutes. For example, an agentRefreshInterval of 5 gives a 300000
            // ms timer.
            _keepAliveTimer = new Timer(AppConfig.Instance.SystemConfig.agentKAInterval);
            // Setting Enabled to true already starts the timer, so the Start call after it has no
            // further effect.
            _keepAliveTimer.Enabled = true;
            _keepAliveTimer.Elapsed += KATimerElapsed;
            _keepAliveTimer.Start();

            _refreshTimer = new Timer(new TimeSpan(0, AppConfig.Instance.SystemConfig.agentRefreshInterval, 0).TotalMilliseconds);
            _refreshTimer.Enabled = true;
            _refreshTimer.Elapsed += RefreshTimerElapsed;
            _refreshTimer.Start();

            // Runs on a pool thread so the sleep in GetStatusFromClientAgents does not block the
            // caller of Init.
            Task.Run(() =>
            {
                GetStatusFromClientAgents();
            });
        }
        /// <summary>
        /// Collects active alarms from every agent once, after a fixed delay that gives components
        /// time to register in the topology. Components that register later are not covered by this
        /// pass.
        /// </summary>
        private void GetStatusFromClientAgents()
        {
            // Wait for all components to register
            Thread.Sleep(ServerLogicDefs.waitBeforeGetAlarmsSecs * 1000);

            log.Info("ClientAgentHandler: Start retrieve alarms from client agents");
            GetActivePerformanceCounterAlarms();
            GetActiveServicesAlarms();
            GetActiveGeneralAlarms();
            GetActiveEventViewerAlarms(); 
        }
        private void KATimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("ClientAgentHandler: Keep Alive Timer has elapsed. Sending KA");
            SendKARequests();
        }

        private void RefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            log.Info("ClientAgentHandler: Refresh Timer has elapsed. Sending system info requests");
            GetSystemDescription();
        }

        /// <summary>
        /// sendKARequests - send keep live requests to all registered client agents
        /// </summary>
        private void SendKARequests()
        {
            log.Info("ClientAgentHandler: Going to send KA to all the components");
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                // SBC and the connector entry are skipped in every loop over the components, so no
                // requests are sent to them.
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string url = string.Format(ServerLogicDefs.UrlRequestForPing,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            component.fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);

                        string method = RestApiDefs.MethodGet;
                        string body = null;

                        bool currentStatus = true;
                        // An agent without an entry yet counts as reachable, so its first failed
                        // ping raises the unreachable alarm and a first success sends no clear.
                        if (!_components_status.TryGetValue(component.fqdn, out currentStatus)) { currentStatus = true; }

                        try {
                            RestApiAccess.SendRestRequest(url, method, body, _credentials);

                            // The Cleared alarm is sent only on a down-to-up transition, so a
                            // healthy agent does not get a clear on every keep-alive tick.
                            if (!currentStatus) {
                                AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                    ESeverityType.Cleared, String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);

                                log.Info("ClientAgentHandler: Client agent on {0} is up again", component.fqdn); 
                                // Entries are written only on a status change, so the dictionary
                                // holds only agents whose reachability has changed at least once.
                                _components_status[component.fqdn] = true;
                            }
                        } catch (Exception) {
                            // The unreachable alarm is sent only on an up-to-down transition, so
                            // an agent that stays down is reported once, not on every keep-alive
                            // tick.
                            if (currentStatus) {
                                AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                    AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);

                                log.Warn("ClientAgentHandler: Client agent on {0} is not accessible", component.fqdn);
                                _components_status[component.fqdn] = false;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// For each agent, either sends an unreachable alarm when the request fails and moves to
        /// the next agent, or passes every event record in every log to EventsHandler. A response
        /// that cannot be parsed is only logged and the loop goes on.
        /// </summary>
        private void GetActiveEventViewerAlarms()
        {
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string fqdn = component.fqdn;

                        log.Info("ClientAgentHandler: Going to retrieve active event viewer alarms from machine {0}", fqdn);

                        string url = string.Format(ServerLogicDefs.UrlRequestForEventLogs,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);

                        string method = RestApiDefs.MethodGet;
                        string body = null;
                        string response = null;

                        try
                        {
                            // Any exception from the request counts as unreachable. This alarm
                            // does not check or update _components_status, so it can be raised
                            // again even if the keep-alive path already raised it.
                            response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
                        }
                        catch (Exception)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                 AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);
                            continue;
                        }
                        try
                        {
                            EventViewerResponse eventQueryResponse = JsonConvert.DeserializeObject<RestModel.Response.EventViewerResponse>(response);
                            // If the JSON is "null" or has no EventLogsAndRecords, the
                            // NullReferenceException is caught below and logged as an invalid JSON
                            // format.
                            foreach (var eventQueryResult in eventQueryResponse.EventLogsAndRecords.Values)
                            {
                                foreach (var eventData in eventQueryResult.EventRecordData)
                                {
                                    HandleEvent(eventData, component.fqdn);
                                }
                            }

                        }
                        catch (Exception serviceException)
                        {
                            log.Error(serviceException, "ClientAgentHandler: Retrieving active event viewer alarms failed. Server response:'{0}' has an invalid JSON format", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same request, unreachable-alarm and parse pattern as the event viewer pass, but for
        /// service alarms.
        /// </summary>
        private void GetActiveServicesAlarms()
        {
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string fqdn = component.fqdn;

                        log.Info("ClientAgentHandler: Going to retrieve active services alarms from machine {0}", fqdn);

                        string url = string.Format(ServerLogicDefs.UrlRequestForServices,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);

                        string method = RestApiDefs.MethodGet;
                        string body = null;
                        string response = null;

                        try
                        {
                            response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
                        }
                        catch (Exception)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);
                            continue;
                        }
                        ServicesAlarm alarms = null;
                        try
                        {
                            alarms = JsonConvert.DeserializeObject<ServicesAlarm>(response);
                            HandleServiceAlarms(alarms, fqdn);
                        }
                        catch (Exception serviceException)
                        {
                            log.Error(serviceException, "ClientAgentHandler: Retrieving active services alarms failed. Server response:'{0}' has an invalid JSON format", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the other passes, for performance counter alarms.
        /// </summary>
        private void GetActivePerformanceCounterAlarms()
        {
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string fqdn = component.fqdn;

                        log.Info("ClientAgentHandler: Going to retrieve active performance counter alarms from machine {0}", fqdn);

                        string url = string.Format(ServerLogicDefs.UrlRequestForPerformanceCounters,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);
                        string method = RestApiDefs.MethodGet;
                        string body = null;
                        string response = null;

                        try
                        {
                            response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
                        }
                        catch (Exception)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);
                            continue;
                        }
                        PerformanceCounterAlarm alarms = null;
                        try
                        {
                            alarms = JsonConvert.DeserializeObject<PerformanceCounterAlarm>(response);
                            HandlePerformanceCounterAlarms(alarms, fqdn);
                        }
                        catch (Exception serviceException)
                        {
                            log.Error(serviceException, "ClientAgentHandler: Retrieving active performance counter alarms failed. Server response:{0} has an invalid JSON format", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the other passes, for general alarms.
        /// </summary>
        private void GetActiveGeneralAlarms()
        {
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string fqdn = component.fqdn;

                        log.Info("ClientAgentHandler: Going to retrieve active general alarms from machine {0}", fqdn);

                        string url = string.Format(ServerLogicDefs.UrlRequestForGeneralAlarms,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);

                        string method = RestApiDefs.MethodGet;
                        string body = null;
                        string response = null;

                        try
                        {
                            response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
                        }
                        catch (Exception)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);
                            continue;
                        }
                        GeneralAlarms alarms = null;
                        try
                        {
                            alarms = JsonConvert.DeserializeObject<GeneralAlarms>(response);
                            HandleGeneralAlarms(alarms, fqdn);
                        }
                        catch (Exception serviceException)
                        {
                            log.Error(serviceException, "ClientAgentHandler: Retrieving active general alarms failed. Server response:'{0}' has an invalid JSON format", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called on every refresh tick. Saves each agent's system information to the database. A
        /// failed request raises the unreachable alarm regardless of the current keep-alive status.
        /// </summary>
        private void GetSystemDescription()
        {
            foreach (SystemComponents component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC")) //Exclude SBC since this is a client agent
                {
                    if (!component.name.Equals(ServerLogicDefs.OvocConnectorFqdn)) {
                        string fqdn = component.fqdn;

                        log.Info("ClientAgentHandler: Going to retrieve system description from machine {0}", fqdn);

                        string url = string.Format(ServerLogicDefs.UrlRequestForSystemInfo,
                            AppConfig.Instance.SystemConfig.httpClientMode,
                            fqdn,
                            AppConfig.Instance.SystemConfig.clientAgentAccessPort);

                        string method = RestApiDefs.MethodGet;
                        string body = null;
                        string response = null;

                        try
                        {
                            response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
                        }
                        catch (Exception)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, component.fqdn), component.fqdn);

                            continue;
                        }
                        try
                        {
                            SystemInformation sysInfo = JsonConvert.DeserializeObject<SystemInformation>(response);
                            // The second argument passed here is always null.
                            SQLiteDBAccessLayer.DbUtilsWrapper.UpdateComponentInfo(sysInfo, null);
                        }
                        catch (Exception exp)
                        {
                            log.Error(exp, "ClientAgentHandler: Retrieving active performance counter alarms failed. Server response:{0} has an invalid JSON format", response);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns each counter into a cached alarm keyed by "category/counter" and the fqdn. A
        /// Cleared counter removes the active alarm with that key instead of adding one. A null
        /// alarms object or counter list throws.
        /// </summary>
        public void HandlePerformanceCounterAlarms(PerformanceCounterAlarm alarms, string fqdn)
        {
            log.Info("ClientAgentHandler: Handling performance counter alarms from '{0}'", fqdn);

            foreach (PerformanceCounterModel alarm in alarms.PerformanceCounters)
            {
                // The same key is used as Match and for removal, so both must be built the same
                // way. For example, "Processor" and "% Processor Time" give "Processor/% Processor
                // Time".
                string alarmId = alarm.CategoryName + "/" + alarm.CounterName;

                if (alarm.Severity == ESeverityType.Cleared)
                {
                    AlarmsHandler.Instance.RemoveActiveAlarm(alarmId, fqdn);
                    continue;
                }
                var trapAlarm = new Model.Cache.TrapData();

                trapAlarm.AdditionalInfo1 = "";
                trapAlarm.AdditionalInfo2 = "";
                // The local receive time is used because the counter model supplies no timestamp,
                // unlike general alarms, which keep gen.AlarmTime.
                trapAlarm.dateTime = DateTime.Now;
                trapAlarm.IsAlarm = true;
                trapAlarm.IsSBC = false;

                // Any Type other than exactly "GeneralCounter" is reported under the service
                // counter alarm name.
                if (alarm.Type == "GeneralCounter")
                    trapAlarm.Name = SnmpDefs.CompPcGenAlarm;
                else
                    trapAlarm.Name = SnmpDefs.CompPcServAlarm;

                trapAlarm.Severity = alarm.Severity;
                trapAlarm.Source = TopologyHandler.Instance.GetComponentName(fqdn) + "/" + alarmId;
                // A description from the agent is used as is. Only when it is missing is the text
                // built from type, id, condition and threshold.
                if (alarm.Desc != null)
                    trapAlarm.Text = alarm.Desc;
                else
                    trapAlarm.Text = String.Format(SnmpDefs.CbCompPcAlarmText, alarm.Type,
                                alarmId, alarm.AlertWhen, alarm.Threshold);
                trapAlarm.Component = fqdn;
                
                trapAlarm.Type = Model.Cache.EAlarmType.other;
                // -1 is used for UniqID and SourceId on every alarm that comes from an agent.
                trapAlarm.UniqID = -1;
                trapAlarm.Fqdn = fqdn;
                trapAlarm.SourceId = -1;
                trapAlarm.Match = alarmId;

                AlarmsHandler.Instance.AddOrUpdateAlarm(trapAlarm);
            }
        }

        /// <summary>
        /// Service alarms are keyed by service name alone, so removal on Cleared uses that same
        /// name together with the fqdn.
        /// </summary>
        internal void HandleServiceAlarms(ServicesAlarm alarms, string fqdn)
        {
            log.Info("ClientAgentHandler: Handling services alarms from '{0}'", fqdn);

            foreach (ServiceItem service in alarms.Services)
            {
                string alarmId = service.ServiceName;

                if (service.Severity == ESeverityType.Cleared)
                {
                    AlarmsHandler.Instance.RemoveActiveAlarm(alarmId, fqdn);
                    continue;
                }

                var trapAlarm = new Model.Cache.TrapData();

                trapAlarm.AdditionalInfo1 = "";
                trapAlarm.AdditionalInfo2 = "";
                trapAlarm.dateTime = DateTime.Now;
                trapAlarm.IsAlarm = true;
                trapAlarm.IsSBC = false;

                trapAlarm.Name = SnmpDefs.CompSrvAlarm;
                trapAlarm.Severity = service.Severity;
                trapAlarm.Source = TopologyHandler.Instance.GetComponentName(fqdn) + "/" + service.ServiceName;
                trapAlarm.Text = String.Format(SnmpDefs.CbCompSrvAlarmText, service.ServiceName);
                trapAlarm.Type = Model.Cache.EAlarmType.other;
                trapAlarm.UniqID = -1;
                trapAlarm.Component = fqdn;
                trapAlarm.Fqdn = fqdn;
                trapAlarm.SourceId = -1;
                trapAlarm.Match = alarmId;


                AlarmsHandler.Instance.AddOrUpdateAlarm(trapAlarm);
            }
        }

        /// <summary>
        /// The key is the alarm name, with "/source" added when the source is not empty. The key
        /// and the displayed Source follow the same rule, so a clear from the agent matches the
        /// alarm it raised.
        /// </summary>
        internal void HandleGeneralAlarms(GeneralAlarms alarms, string fqdn)
        {
            log.Info("HandleGeneralAlarms: Handling general alarms from '{0}'", fqdn);

            foreach (GeneralAlarmItem gen in alarms.General)
            {
                string alarmId = gen.Name;
                if (gen.Source != null && gen.Source.Length > 0)
                    alarmId += "/" + gen.Source;

                if (gen.Severity == ESeverityType.Cleared)
                {
                    AlarmsHandler.Instance.RemoveActiveAlarm(alarmId, fqdn);
                    continue;
                }
                var trapAlarm = new Model.Cache.TrapData();

                trapAlarm.AdditionalInfo1 = "";
                trapAlarm.AdditionalInfo2 = "";
                trapAlarm.dateTime = gen.AlarmTime;
                trapAlarm.IsAlarm = true;
                trapAlarm.IsSBC = false;

                trapAlarm.Name = gen.Name;
                trapAlarm.Severity = gen.Severity;
                trapAlarm.Source = TopologyHandler.Instance.GetComponentName(fqdn);
                if (gen.Source != null && gen.Source.Length > 0)
                    trapAlarm.Source += "/" + gen.Source;
                trapAlarm.Text = gen.Text;
                trapAlarm.Type = Model.Cache.EAlarmType.other;
                trapAlarm.UniqID = -1;
                trapAlarm.Component = fqdn;
                trapAlarm.Fqdn = fqdn;
                trapAlarm.SourceId = -1;
                trapAlarm.Match = alarmId;

                AlarmsHandler.Instance.AddOrUpdateAlarm(trapAlarm);
            }
        }

        /// <summary>
        /// Each record is passed on with the fqdn of the machine it came from.
        /// </summary>
        internal void HandleEvent(EventLogAlarm eventLog, string fqdn)
        {
            log.Info("ClientAgentHandler: Handling event log from '{0}'", fqdn);

            EventsHandler.Instance.HandleSingleEvent(fqdn, eventLog);
        }

        /// <summary>
        /// Returns Success when the request does not throw. Only the two known HResult codes map to
        /// failure results, so any other exception also ends in Success.
        /// </summary>
        public EAlarmAgentActionRes SetCertificateWhiteList(CertWhiteListRequest certWhiteList)
        {
            SystemComponents component = TopologyHandler.Instance.GetComponent(certWhiteList.AgentFQDN);

            if (component == null)
            {
                log.Info("ClientAgentHandler: SetCertificateWhiteList agent '{0}' not found.", certWhiteList.AgentFQDN);
                return EAlarmAgentActionRes.AgentNotFound;
            }

            log.Info("ClientAgentHandler: Going to set certificate white list in machine {0}", certWhiteList.AgentFQDN);

            SetCertWhiteListRequest updateCertListReq = new SetCertWhiteListRequest();

            updateCertListReq.CertList = certWhiteList.CertList;

            string url = string.Format(ServerLogicDefs.UrlRequestForSetCertWhiteList,
                AppConfig.Instance.SystemConfig.httpClientMode,
                    certWhiteList.AgentFQDN,
                    AppConfig.Instance.SystemConfig.clientAgentAccessPort);

            string method = RestApiDefs.MethodPost;
            string body = JsonConvert.SerializeObject(updateCertListReq);


            try
            {
                RestApiAccess.SendRestRequest(url, method, body, _credentials);
            }
            catch (Exception ex)
            {
                // ActionFailed is the code treated as no response from the agent, and it also
                // raises the unreachable alarm. SaveConfigFailed is the code treated as the agent
                // rejecting the update.
                if (ex.HResult == ErrorCodes.ActionFailed)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, certWhiteList.AgentFQDN), certWhiteList.AgentFQDN);

                    log.Warn("ClientAgentHandler SetCertificateWhiteList agent '{0}' not responding.", certWhiteList.AgentFQDN);
                    return EAlarmAgentActionRes.AgentRequestTimeout;
                }
                else if (ex.HResult == ErrorCodes.SaveConfigFailed)
                {
                    log.Warn("ClientAgentHandler SetCertificateWhiteList agent '{0}' failed to save certificate configuration.", certWhiteList.AgentFQDN);
                    return EAlarmAgentActionRes.AgentUpdateFailure;
                }
            }

            return EAlarmAgentActionRes.Success;
        }

        /// <summary>
        /// Reports failures by throwing AgentActionException with a result code, not by returning
        /// one. The result can be null if the agent's response body is "null".
        /// </summary>
        public List<ServiceStatus> GetServiceStatus(string agentFQDN)
        {
            SystemComponents component = TopologyHandler.Instance.GetComponent(agentFQDN);

            if (component == null)
            {
                log.Info("ClientAgentHandler: GetServiceStatus agent '{0}' not found.", agentFQDN);

                throw new AgentActionException("Agent not found", EAlarmAgentActionRes.AgentNotFound);
            }

            List<ServiceStatus> statusResponse = null;

            log.Info("ClientAgentHandler: Going to get service status in machine {0}", agentFQDN);

            string url = string.Format(ServerLogicDefs.UrlRequestForWindowsServiceStatus,
                AppConfig.Instance.SystemConfig.httpClientMode,
                    agentFQDN,
                    AppConfig.Instance.SystemConfig.clientAgentAccessPort);

            string method = RestApiDefs.MethodGet;
            string body = null;
            string response = null;

            try
            {
                response = RestApiAccess.SendRestRequest(url, method, body, _credentials);
            }
            catch (Exception ex)
            {
                // Any exception with another HResult is swallowed, so response stays null.
                // DeserializeObject then throws on the null string, and the call ends with
                // InvalidFormat instead of the real failure.
                if (ex.HResult == ErrorCodes.ActionFailed)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, agentFQDN), agentFQDN);

                    log.Warn("ClientAgentHandler GetServiceStatus agent '{0}' not responding.", agentFQDN);
                    throw new AgentActionException("Agent not responding", EAlarmAgentActionRes.AgentRequestTimeout);
                }
                else if (ex.HResult == ErrorCodes.SaveConfigFailed)
                {
                    log.Warn("ClientAgentHandler GetServiceStatus agent '{0}' failed to get services status.", agentFQDN);
                    throw new AgentActionException("Agent failed to get services status", EAlarmAgentActionRes.AgentRetrieveFailure);
                }
            }

            try
            {
                statusResponse = JsonConvert.DeserializeObject<List<ServiceStatus>>(response);
            }
            catch (Exception)
            {
                log.Warn("ClientAgentHandler GetServiceStatus agent '{0}' failed to DeSerialize the response.", agentFQDN);
                throw new AgentActionException("Agent failed to parse the response of services status", EAlarmAgentActionRes.InvalidFormat);
            }

            return statusResponse;
        }

        /// <summary>
        /// Uses the same URL as GetServiceStatus and tells the two apart only by POST versus GET.
        /// The result mapping is the same as in SetCertificateWhiteList, so any unrecognized
        /// exception also returns Success.
        /// </summary>
        public EAlarmAgentActionRes SetWindowsServiceStatus(SetWindowStatusRequest windowStatusReq)
        {
            SystemComponents component = TopologyHandler.Instance.GetComponent(windowStatusReq.AgentFQDN);

            if (component == null)
            {
                log.Info("ClientAgentHandler: SetWindowsServiceStatus agent '{0}' not found.", windowStatusReq.AgentFQDN);
                return EAlarmAgentActionRes.AgentNotFound;
            }

            log.Info("ClientAgentHandler: Going to set service status in machine {0}", windowStatusReq.AgentFQDN);

            SetWindowsServiceStatusRequest updateStatusReq = new SetWindowsServiceStatusRequest();

            updateStatusReq.Service = windowStatusReq.Service;
            updateStatusReq.StartService = windowStatusReq.StartService;

            string url = string.Format(ServerLogicDefs.UrlRequestForWindowsServiceStatus,
                AppConfig.Instance.SystemConfig.httpClientMode,
                    windowStatusReq.AgentFQDN,
                    AppConfig.Instance.SystemConfig.clientAgentAccessPort);

            string method = RestApiDefs.MethodPost;
            string body = JsonConvert.SerializeObject(updateStatusReq);


            try
            {
                RestApiAccess.SendRestRequest(url, method, body, _credentials);
            }
            catch (Exception ex)
            {
                if (ex.HResult == ErrorCodes.ActionFailed)
                {
                    AlarmsHandler.Instance.SendAlarm(SnmpDefs.ManEnvUnreachableAlarm,
                                AlarmsHandler.Instance.GetUnreachableAlarmSeverity(), String.Format(SnmpDefs.ManEnvUnreachableAlarmText, windowStatusReq.AgentFQDN), windowStatusReq.AgentFQDN);

                    log.Warn("ClientAgentHandler SetWindowsServiceStatus agent '{0}' not responding.", windowStatusReq.AgentFQDN);
                    return EAlarmAgentActionRes.AgentRequestTimeout;
                }
                else if (ex.HResult == ErrorCodes.SaveConfigFailed)
                {
                    log.Warn("ClientAgentHandler SetCertificateWhiteList agent '{0}' failed to save certificate configuration.", windowStatusReq.AgentFQDN);
                    return EAlarmAgentActionRes.AgentUpdateFailure;
                }
            }

            return EAlarmAgentActionRes.Success;
        }
    }

    /// <summary>
    /// Carries an EAlarmAgentActionRes code so a caller can turn a GetServiceStatus failure into a
    /// result code.
    /// </summary>
    public class AgentActionException : Exception
    {
        public EAlarmAgentActionRes ErrorCode { get; }
        public AgentActionException(string message, EAlarmAgentActionRes errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
