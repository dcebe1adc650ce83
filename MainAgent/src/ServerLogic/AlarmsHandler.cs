/*
 * Keeps one process-wide list of active alarms and sends each new alarm, severity change and clear
 * to the SNMP, email and event viewer outputs. Alarms enter through SendAlarm or AddOrUpdateAlarm
 * and leave through RemoveActiveAlarm, ClearActiveComponentAlarms or FindRemovedSBCAlarms. Each
 * clear reuses the alarm object: its old reference goes into UniqIDToClear and it gets a fresh
 * one. Every list change happens under one lock, and CalculateSeverity reports the highest
 * component and system severity to TopologyHandler. Init or UpdateAlarmsConfig must run first,
 * because GetUnreachableAlarmSeverity and GetOvocGroup read the loaded config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MainAgent.Config;
using MainAgent.EventViewerLayer;
using MainAgent.Model.DBObjects;
using MainAgent.Model.Cache;
using MainAgent.Model.Rest;
using MainAgent.SmtpLayer;
using RestModel.Model;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.SnmpLayer;
using Newtonsoft.Json;
using NLog;

namespace MainAgent.ServerLogic
{
    public class AlarmsHandler : IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Volatile so the unlocked null check in Instance never sees a half-built object.
        /// </summary>
        private static volatile AlarmsHandler _instance = null;
        private static object _syncRoot = new Object();
        /// <summary>
        /// Guards _activeAlarms and _activeReferenceID. Monitor locks are re-entrant, so
        /// CalculateSeverity can lock again when called from methods that already hold it.
        /// </summary>
        private static object _syncActive = new Object();
        /// <summary>
        /// Raised only under _syncActive. Each new, changed or cleared alarm takes the next value.
        /// </summary>
        private static int _activeReferenceID;
        private static List<TrapData> _activeAlarms;
        private AlarmsConfig _alarmsConfig;
        private string _productType = "";
        
        // We will support three times the active alarms size that the SBC can produce, at least 1000
        private int _maxAlarmsListSize = (AppConfig.Instance.SystemConfig.activeAlarmSize *3 > 1000)  ? (AppConfig.Instance.SystemConfig.activeAlarmSize *3) : 1000;

        #region Init

        /// <summary>
        /// The list and counter are static, so constructing another instance empties the list and
        /// restarts numbering for every caller.
        /// </summary>
        public AlarmsHandler()
        {
            _activeAlarms = new List<TrapData>();
            _activeReferenceID = 0;
        }

        public static AlarmsHandler Instance
        {
            get
            {
                // Double-checked locking: the lock is taken only while no instance exists yet.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("AlarmsHandler: Starting...");
                                _instance = new AlarmsHandler();
                            }
                            catch (Exception ex)
                            {
                                log.Fatal(ex,"AlarmsHandler: Error");
                                // Rethrown so the caller sees the failure; _instance stays null
                                // and the next access tries again.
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
            // Only takes and releases _syncRoot; nothing is freed.
            lock (_syncRoot)
            {
            }
        }

        public void Init()
        {
            ReadAlarmsConfig();
            // Later prefixed to the Source of newly added alarms in AddOrUpdateAlarm.
            _productType = DBUtils.GetSettingByName(DbDefs.ProductTypeKey);
        }

        public void UpdateProductType(string newProductType)
        {
            // Alarms already in the list keep the prefix they were given when added.
            _productType = newProductType;
        }

        #endregion

        /// <summary>
        /// The function clears active alarms that are linked to a specific component.
        /// It will set them to clear and remove them from the active alarm list
        /// </summary>
        /// <param name="componentFQDN"> The alarms to clear are linked to this component</param>
        public void ClearActiveComponentAlarms(String componentFQDN)
        {
            lock (_syncActive)
            {
                // For a component with a Major and a Minor alarm, the first clear makes
                // CalculateSeverity see only Minor; the second sees neither. Cleared alarms never
                // raise the maximum.
                foreach (var alarm in _activeAlarms)
                {
                    if (alarm.Fqdn.Equals(componentFQDN))
                    {
                        alarm.Severity = ESeverityType.Cleared;
                        alarm.dateTime = DateTime.Now;
                        alarm.SystemSeverity = CalculateSeverity(componentFQDN);
                        alarm.UniqIDToClear = alarm.UniqID;
                        // UniqIDToClear carries the id the alarm was raised with, so receivers can
                        // pair this clear with it.
                        alarm.UniqID = ++_activeReferenceID;
                        // Email runs on the thread pool, so a slow send does not hold the lock. A
                        // foreach variable is fresh on each pass, so each task gets its own alarm.
                        Task.Run(() => EmailHandler.Instance.SendTrap(alarm));
                        SnmpEngine.Instance.SendTrap(alarm);
                        EventViewerHandler.Instance.SendTrap(alarm);
                    }
                }

                // Removed after the loop, because changing a List while enumerating it throws
                // InvalidOperationException.
                _activeAlarms.RemoveAll(a => a.Fqdn.Equals(componentFQDN));
                TopologyHandler.Instance.UpdateComponentSeverity(componentFQDN, ESeverityType.Cleared);
            }
        }

        /// <summary>
        /// Sends each active alarm to SNMP only, as it is, without new ids or severity
        /// recalculation.
        /// </summary>
        internal void UpdateSnmpLayer()
        {
            lock (_syncActive)
            {
                foreach (var trap in _activeAlarms)
                {
                    SnmpEngine.Instance.SendTrap(trap);
                }
            }
        }

        #region External API

        public List<AdminAlarmResponse> GetActiveAlarmsByAdmin()
        {
            var res = new List<AdminAlarmResponse>();
            // Builds copies under the lock, so callers can read the result without holding it.
            lock (_syncActive)
            {
                foreach (var trap in _activeAlarms)
                {
                    var alarm = new AdminAlarmResponse {Name = trap.Name, Component = trap.Component, Source = trap.Source, AlarmTime = trap.dateTime, Severity = trap.Severity, Text = trap.Text};
                    res.Add(alarm);
                }
            }
            return res;
        }
        
        #endregion

        #region GetRelated

        public ESeverityType GetUnreachableAlarmSeverity()
        {
            // Throws if no config was ever loaded, because _alarmsConfig is then null.
            return _alarmsConfig.UnreachableAlarmSeverity;
        }

        #endregion

        #region Config

        internal string GetProductType()
        {
            return _productType;
        }

        /// <summary>
        /// The function reads SBC alarms  configuration file
        /// </summary>
        /// <returns> true if the file was read successfully, false otherwise </returns>
        private bool ReadAlarmsConfig()
        {
            log.Info("AlarmsHandler: ReadAlarmsConfig");

            var res = true;
            string alarmsFilename = "";
            try
            {
                alarmsFilename = Path.Combine(ServerLogicDefs.ConfigFolder, ServerLogicDefs.AlarmsConfigFileName);
                // Reads and deserializes the whole file. On any exception the previous config
                // stays in place and false is returned; Init does not check the result.
                using (var file = new StreamReader(alarmsFilename))
                {
                    var jsonString = file.ReadToEnd();
                    _alarmsConfig = JsonConvert.DeserializeObject<AlarmsConfig>(jsonString);
                }

                log.Info("AlarmsHandler: ReadAlarmsConfig succeed.");
            }
            catch (Exception ex)
            {
                log.Error("AlarmsHandler: ReadAlarmsConfig failed to read alarms config file {0}, {1}", alarmsFilename, ex.Message);
                return false;
            }
            return res;
        }

        public void UpdateAlarmsConfig(AlarmsConfig alarmsConfig)
        {
            log.Info("AlarmsHandler: UpdateAlarmsConfig");
            _alarmsConfig = alarmsConfig;
        }

        public String GetOvocGroup(string productType)
        {
            String res;
            // Returns null when the product type has no group in the map.
            if (_alarmsConfig.ProductGroupMap.TryGetValue(productType, out res))
            {
                return res;
            }
            else return null;
        }

        #endregion

        /// <summary>
        /// alarmsIDs are the source ids the SBC still reports. Any active alarm for sbcFQDN whose
        /// SourceId is not among them is cleared. These clears go to SNMP and email but not the
        /// event viewer.
        /// </summary>
        internal void FindRemovedSBCAlarms(List<int> alarmsIDs, string sbcFQDN)
        {
            lock (_syncActive)
            {
                foreach (var alarm in _activeAlarms)
                {
                    if (alarm.Fqdn.Equals(sbcFQDN) && !alarmsIDs.Contains(alarm.SourceId))
                    {
                        alarm.Severity = ESeverityType.Cleared;
                        alarm.dateTime = DateTime.Now;
                        alarm.SystemSeverity = CalculateSeverity(sbcFQDN);
                        alarm.UniqIDToClear = alarm.UniqID;
                        alarm.UniqID = ++_activeReferenceID;
                        SnmpEngine.Instance.SendTrap(alarm);
                        Task.Run(() => EmailHandler.Instance.SendTrap(alarm));
                    }
                }

                // Removes every Cleared alarm for this FQDN, including any stored with Cleared
                // severity before this call.
                _activeAlarms.RemoveAll(a => a.Severity == ESeverityType.Cleared && a.Fqdn.Equals(sbcFQDN));
            }
        }
        
        /// <summary>
        /// Calculates alarm severity based on count of alarms in each severity on a component
        /// Caluclate overall system severity
        /// </summary>
        private ESeverityType CalculateSeverity(String fqdn)
        {
            // Starting at Cleared makes an empty list yield Cleared. The comparisons rely on the
            // enum order of severities.
            ESeverityType maxSeverity = ESeverityType.Cleared;
            ESeverityType maxComponentSeverity = ESeverityType.Cleared;
            lock (_syncActive)
            {
                // Returns the system-wide maximum, not the component's. Example: component A holds
                // Minor and component B holds Critical; for A, Minor goes to the topology and
                // Critical is returned.
                foreach (var trap in _activeAlarms)
                {
                    if (trap.Severity > maxSeverity)
                    {
                        maxSeverity = trap.Severity;
                    }
                    if (trap.Fqdn == fqdn && trap.Severity > maxComponentSeverity)
                    {
                        maxComponentSeverity = trap.Severity;
                    }
                }
            }
            // Alarms raised without a component are stored under AdminFqdn and affect only the
            // system severity.
            if (fqdn != ServerLogicDefs.AdminFqdn)
            {
                TopologyHandler.Instance.UpdateComponentSeverity(fqdn, maxComponentSeverity);
            }

            TopologyHandler.Instance.UpdateSystemSeverity(maxSeverity);
            return maxSeverity;
        }

        internal void SendAlarm(string name, ESeverityType severity, string text, string component = null)
        {
            // A null component puts the alarm under AdminFqdn, the same key RemoveActiveAlarm uses
            // when it clears.
            String fqdn = (component == null) ? ServerLogicDefs.AdminFqdn : component;
            if (severity == ESeverityType.Cleared)
            {
                // The name doubles as the Match key, so clearing finds the alarm raised with the
                // same name and component.
                RemoveActiveAlarm(name, fqdn);
            }
            else
            {
                SystemComponents comp = null;
                var trap = new TrapData
                {
                    AdditionalInfo1 = "",
                    AdditionalInfo2 = "",
                    dateTime = DateTime.Now,
                    IsAlarm = true,
                    IsSBC = false,
                    Name = name,
                    Severity = severity
                };

                if (component == null)
                {
                    trap.Source = "";
                }
                else
                {
                    // Source and Component come from the topology entry when one exists. The
                    // product type and the OVOC connector FQDN are used as their own names.
                    comp = TopologyHandler.Instance.GetComponent(component);
                    if (comp != null)
                    {
                        trap.Source = comp.name;
                        trap.Component = comp.type;
                    }
                    else if ((component == _productType) || (component == ServerLogicDefs.OvocConnectorFqdn))
                    {
                        trap.Source = component;
                        trap.Component = component;
                    }
                    else
                    {
                        trap.Source = "";
                    }
                }

                trap.Text = text;
                trap.Type = EAlarmType.other;
                // -1 is a placeholder: AddOrUpdateAlarm assigns the real UniqID. SourceId -1 makes
                // it match by Match plus Fqdn.
                trap.UniqID = -1;
                trap.SourceId = -1;
                trap.Fqdn = fqdn;
                trap.Match = name;

                AddOrUpdateAlarm(trap);
            }
        }

        internal void AddOrUpdateAlarm(TrapData trap)
        {
            log.Debug("AlarmsHandler: Active alarm list maximum size: {0}. Actual size: {1}",
                _maxAlarmsListSize, _activeAlarms.Count);
            TrapData alarmToSend = null;
            lock (_syncActive)
            {
                // Check if this trap is already in active alarms list - look by Match, because for this API user AlarmID is not meaningful
                // The match is a combination of name+source. Generally speaking - it is the unique identifier of the alarm
                TrapData activeLookup;
                // Alarms with a real SourceId are matched by that id alone, across all FQDNs.
                if (trap.SourceId == -1)
                {
                    activeLookup = _activeAlarms.Find(a => (a.Match.Equals(trap.Match) && (a.Fqdn.Equals(trap.Fqdn))));
                }
                else
                {
                    activeLookup = _activeAlarms.Find(a => (a.SourceId == trap.SourceId));
                }
                
                if (activeLookup == null)
                {
                    // The id is used up even when the list is full and the alarm is not stored;
                    // the alarm is still sent.
                    trap.UniqID = ++_activeReferenceID;
                    // Uses ">", so the list can grow to one past the limit. Example: with a limit
                    // of 1000 and 1000 stored, the alarm is added; at 1001 it is only logged and
                    // sent.
                    if (_activeAlarms.Count > _maxAlarmsListSize)
                    {
                        log.Error("AlarmsHandler: Active alarm list exceeded its maximum size: {0}", _maxAlarmsListSize);
                    }
                    else
                    {
                        _activeAlarms.Add(trap);
                    }

                    if (_productType.Length > 0)
                    {
                        // Example: product "X" with Source "sbc1" gives "X\sbc1"; an empty Source
                        // gives "X". The trap is already stored, so the stored object is prefixed
                        // too.
                        trap.Source = _productType + ((trap.Source.Length == 0) ? "" : ("\\" + trap.Source));
                    }

                    alarmToSend = trap;
                }
                else if (activeLookup.Severity != trap.Severity)
                {
                    // A severity change first sends a clear of the old id to SNMP only, then
                    // reissues the same object. Example: UniqID 7, counter 10 gives clear UniqID
                    // 11 with UniqIDToClear 7, then raise UniqID 12 with UniqIDToClear still 7.
                    activeLookup.Severity = ESeverityType.Cleared;
                    activeLookup.UniqIDToClear = activeLookup.UniqID;
                    activeLookup.UniqID = ++_activeReferenceID;
                    SnmpEngine.Instance.SendTrap(activeLookup);

                    activeLookup.Severity = trap.Severity;
                    activeLookup.Text = trap.Text;
                    activeLookup.UniqID = ++_activeReferenceID;
                    activeLookup.dateTime = trap.dateTime;
                    alarmToSend = activeLookup;
                }
                else
                {
                    // Same severity: nothing is sent, and the stored text and time stay unchanged.
                    log.Info("AlarmsHandler: A duplicate alarm was received: {0}", activeLookup);
                }

                if (alarmToSend != null)
                {
                    // Runs while the alarm is in the list, so a new or raised severity counts
                    // toward the totals.
                    alarmToSend.SystemSeverity = CalculateSeverity(alarmToSend.Fqdn);
                    SnmpEngine.Instance.SendTrap(alarmToSend);
                    Task.Run(() => EmailHandler.Instance.SendTrap(alarmToSend));
                    EventViewerHandler.Instance.SendTrap(alarmToSend);
                }
            }
        }

        internal void RemoveActiveAlarm(string match, string fqdn)
        {
            lock (_syncActive)
            {
                // Only the first match is sent out, but the RemoveAll below drops every entry with
                // this match and FQDN.
                var trapToRemove = _activeAlarms.Find(a => (a.Match.Equals(match) && (a.Fqdn.Equals(fqdn))));
                if (trapToRemove != null)
                {
                    trapToRemove.Severity = ESeverityType.Cleared;
                    // Severity is already Cleared, so this alarm no longer counts in the
                    // recalculation.
                    trapToRemove.SystemSeverity = CalculateSeverity(fqdn);
                    trapToRemove.UniqIDToClear = trapToRemove.UniqID;
                    trapToRemove.UniqID = ++_activeReferenceID;
                    trapToRemove.dateTime = DateTime.Now;
                    SnmpEngine.Instance.SendTrap(trapToRemove);
                    Task.Run(() => EmailHandler.Instance.SendTrap(trapToRemove));
                    EventViewerHandler.Instance.SendTrap(trapToRemove);
                    _activeAlarms.RemoveAll(a => (a.Match.Equals(match) && (a.Fqdn.Equals(fqdn))));
                }
                else
                {
                    // Clearing an unknown alarm sends nothing and changes no severities.
                    log.Warn("AlarmsHandler: alarm from {0} with match {1} not found", fqdn, match);
                }
            }
        }


    }
}
