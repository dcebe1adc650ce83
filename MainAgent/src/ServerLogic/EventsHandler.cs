/*
 * Routes outgoing events through one of two configured modes: burst protection alone, or duplicate
 * suppression followed by burst protection. Two kinds of input arrive: admin events built from a
 * name and text, and event-log alarms reported for a component fqdn. Burst protection counts
 * events sent since the burst timer last fired and drops any over a threshold, raising one Major
 * dropped-events alarm that the same timer clears after a quiet spell. Suppression keeps a bounded
 * list of recent events per fqdn, built on first use from the topology cache, and drops repeats
 * until an age-out timer removes them. Events that get through go to SNMP, email and the event
 * viewer.
 */
using System;
using System.Collections.Generic;
using MainAgent.Model;
using NLog;
using System.Linq;
using System.Threading.Tasks;
using RestModel.Model;
using System.Data.SqlTypes;
using MainAgent.RestApiClient;
using System.Runtime.InteropServices;
using MainAgent.Config;
using MainAgent.SnmpLayer;
using MainAgent.Model.Cache;

namespace MainAgent.ServerLogic
{
    /// <summary>
    /// Process-wide singleton, and its burst timer starts in the constructor. Each piece of shared
    /// state has its own lock object, so the counter, the burst alarm state, the lazy init and the
    /// suppression lists are guarded separately.
    /// </summary>
    public class EventsHandler : IDisposable
    {
        static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully constructed object.
        /// </summary>
        private static volatile EventsHandler _instance = null;
        static object _syncRoot = new Object();
        static object _syncInit = new object();
        static object _syncBurst = new object();
        static object _syncCounter = new object();
        static object _syncLists = new object();
        /// <summary>
        /// Gives each sent event a rising UniqID; it is only incremented inside SendEventAlarm,
        /// which always runs under _syncCounter.
        /// </summary>
        private int _eventsReferenceID;
        private System.Timers.Timer _eventSuppressionTimer;
        private System.Timers.Timer _burstProtectionTimer;
        /// <summary>
        /// Events sent in the current burst interval; the burst timer sets it back to zero each
        /// time it fires.
        /// </summary>
        private int _sentEventsCounter;
        private bool _isInitialized;
        /// <summary>
        /// Number of burst intervals that add up to 600 seconds; _cleanCyclesCounter counts quiet
        /// intervals toward it.
        /// </summary>
        private int _numCleanCycles;
        private int _cleanCyclesCounter;
        /// <summary>
        /// True from the moment the Major dropped-events alarm is sent until its Cleared
        /// counterpart is sent.
        /// </summary>
        private bool _commitAlarmFlag;
        /// <summary>
        /// Keyed by fqdn, plus the admin key; it stays null until InitSuppressionMechanism runs.
        /// </summary>
        Dictionary<string, List<SuppressedEvent>> _suppressionLists;

        public EventsHandler()
        {
            _isInitialized = false;
            _eventsReferenceID = 0;
            _sentEventsCounter = 0;
            _commitAlarmFlag = false;
            // Example: a burstProtectionInterval of 60000 ms gives 60 seconds, and 600 / 60 = 10
            // clean cycles.
            _numCleanCycles = 600 / (int)(AppConfig.Instance.SystemConfig.burstProtectionInterval / 1000d);
            _cleanCyclesCounter = 0;

            _burstProtectionTimer = new System.Timers.Timer(AppConfig.Instance.SystemConfig.burstProtectionInterval);
            _burstProtectionTimer.Enabled = true;
            _burstProtectionTimer.Elapsed += BurstTimerElapsed;
            _burstProtectionTimer.Start();
        }
       

        /// <summary>
        /// Double-checked locking: only the first caller builds the instance. If the constructor
        /// throws, the error is logged and rethrown, and _instance stays null, so a later access
        /// tries again.
        /// </summary>
        public static EventsHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info("EventsHandler: Starting...");
                                _instance = new EventsHandler();

                            }
                            catch (Exception e)
                            {
                                log.Fatal(e, "EventsHandler: Error");
                                throw;

                            }
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Stops the timers but leaves the singleton in place. The suppression timer is null if
        /// suppression mode was never used, hence the null-conditional.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _eventSuppressionTimer?.Stop();
                _burstProtectionTimer.Stop();
                log.Info("EventsHandler: Stopped timers");
            }
        }

        /// <summary>
        /// Must run under _syncInit, and only after TopologyHandler has loaded its components,
        /// because the keys come from that cache at this moment. Components named exactly "SBC" get
        /// no list. An fqdn that is not a key here makes IsListFull and IsEventSuppressed throw. A
        /// duplicate fqdn makes Dictionary.Add throw ArgumentException.
        /// </summary>
        void InitSuppressionMechanism ()
        {
            _isInitialized = true;
            _suppressionLists = new Dictionary<string, List<SuppressedEvent>>();
            foreach (var component in TopologyHandler.Instance.CachedComponents)
            {
                if (!component.name.Equals("SBC"))
                {
                    _suppressionLists.Add(component.fqdn, new List<SuppressedEvent>());
                }
            }
            _suppressionLists.Add(ServerLogicDefs.AdminFqdn, new List<SuppressedEvent>());
            _eventSuppressionTimer = new System.Timers.Timer(AppConfig.Instance.SystemConfig.eventSuppressionAgeoutInterval);
            _eventSuppressionTimer.Enabled = true;
            _eventSuppressionTimer.Elapsed += SuppressionTimerElapsed;
            _eventSuppressionTimer.Start();
        }

        /// <summary>
        /// Runs every burst interval and opens a new counting window. While the dropped-events
        /// alarm is active, it counts intervals toward the clear. Any new drop sets
        /// _cleanCyclesCounter back to 0, so the Cleared alarm needs _numCleanCycles intervals in a
        /// row with no drops (10 × 60 s in the example above).
        /// </summary>
        private void BurstTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ResetSentEventsCounter();
            //Send burst cleared once in 10 minutes only
            if (_commitAlarmFlag)
            {
                lock (_syncBurst)
                {
                    // Pre-increment, so with 10 cycles the alarm clears on the tenth quiet tick,
                    // not the eleventh.
                    if (++_cleanCyclesCounter == _numCleanCycles)
                    {
                        AlarmsHandler.Instance.SendAlarm(SnmpDefs.CompEventViewerDropped, ESeverityType.Cleared, SnmpDefs.CompEventViewerDroppedText);
                        log.Info("EventsHandler: Burst alarm is cleared in EMS");
                        _commitAlarmFlag = false;
                    }
                    log.Debug("EventsHandler: _cleanCyclesCounter={0}/{1}", _cleanCyclesCounter, _numCleanCycles);   
                }
            }            
        }

        private void ResetSentEventsCounter()
        {
            lock(_syncCounter)
            {
                _sentEventsCounter = 0;
            }
        }

        private void SuppressionTimerElapsed (object sender, System.Timers.ElapsedEventArgs e)
        {
            log.Info("EventsHandler: Suppression timer has elapsed");
            RemoveOldSuppressedEvents();
        }

        /// <summary>
        /// Removes entries sent more than eventSuppressionTime seconds ago. With 300, an entry sent
        /// 301 s ago is removed and one sent 299 s ago stays, so it keeps suppressing repeats.
        /// </summary>
        private void RemoveOldSuppressedEvents()
        {
            log.Info("EventsHandler: Going to remove old events from suppression lists");
            lock (_syncLists)
            {
                foreach (var list in _suppressionLists.Values)
                {
                    list.RemoveAll(e =>
                    DateTime.Now.Subtract(e.SentTime).TotalSeconds > AppConfig.Instance.SystemConfig.eventSuppressionTime);
                }
            }
        }
        /// <summary>
        /// Builds an admin-style event. With no component, it is filed under the admin fqdn, Match
        /// is the bare name and Source is empty. With a component, Source is that component's name,
        /// or "" if the topology does not know it, and Match becomes "Source_name".
        /// </summary>
        internal void SendEvent(string name, string text, ESeverityType eSeverity = ESeverityType.Indeterminate, string component = null)
        {
            string fqdn = (component == null)? ServerLogicDefs.AdminFqdn : component;

            TrapData trapData = new TrapData();
            trapData.AdditionalInfo1 = "";
            trapData.AdditionalInfo2 = "";
            trapData.dateTime = DateTime.Now;
            trapData.IsAlarm = false;
            trapData.IsSBC = false;
            trapData.Name = name;
            trapData.Severity = ESeverityType.Indeterminate;
            trapData.Text = text;
            trapData.Type = EAlarmType.other;
            trapData.UniqID = -1;
            // Overrides the Indeterminate set earlier, so the caller's severity is the one sent.
            trapData.Severity = eSeverity;
            trapData.SourceId = -1;
            trapData.Fqdn = fqdn;
            if (component != null)
            {
                trapData.Source = TopologyHandler.Instance.GetComponentName(component);
                trapData.Match = trapData.Source + "_" + name;
            }
            else
            {
                trapData.Match = name;
                trapData.Source = "";
            }         
            HandleSingleEvent(trapData);
        }

        /// <summary>
        /// Picks the path by configured mode. Any other mode value throws
        /// InvalidOperationException, so the event is neither recorded nor sent.
        /// </summary>
        internal void HandleSingleEvent(TrapData trapData)
        {
            switch (AppConfig.Instance.SystemConfig.eventSuppressionMode)
            {
                case (int)EventsSuppressionMode.Burst_Protection:
                    ActivateBurstProtection(trapData);                
                    break;
                case (int)EventsSuppressionMode.Events_Suppression:
                    ActivateEventSuppression(trapData);
                    break;
                default:
                    throw new InvalidOperationException("Invalid eventSuppressionMode=" + AppConfig.Instance.SystemConfig.eventSuppressionMode);
            }
        }

        internal void HandleSingleEvent(string fqdn, EventLogAlarm eventLog)
        {
            switch (AppConfig.Instance.SystemConfig.eventSuppressionMode)
            {
                case (int)EventsSuppressionMode.Burst_Protection:
                    ActivateBurstProtection(fqdn, eventLog);
                    break;
                case (int)EventsSuppressionMode.Events_Suppression:
                    ActivateEventSuppression(fqdn, eventLog);
                    break;
                default:
                    throw new InvalidOperationException("Invalid eventSuppressionMode=" + AppConfig.Instance.SystemConfig.eventSuppressionMode);
            }
        }

        /// <summary>
        /// Admin events are recorded with EventId 0, so a second event with the same name and fqdn
        /// is dropped until it ages out. A suppressed event never reaches the burst counter.
        /// </summary>
        private void ActivateEventSuppression(TrapData trapData)
        {
            lock (_syncInit)
            {
                if (!_isInitialized)
                {
                    InitSuppressionMechanism();
                }
            }

            
            if (IsEventSuppressed(trapData.Fqdn, 0, trapData.Name))
            {
                log.Info("EventsHandler: Admin event '{0}' is suppressed", trapData.Name);
                return;
            }                    
          
            // Lists are appended in order, so index 0 is the oldest. Example: with a buffer size
            // of 3, [a,b,c] becomes [b,c,d] when d arrives. IsListFull compares with ==, and this
            // removal keeps the count from going past the size.
            if (IsListFull(trapData.Fqdn))
            {
                lock (_syncLists)
                {
                    _suppressionLists[trapData.Fqdn].RemoveAt(0);
                }
            }

            lock (_syncLists)
            {
                // Recorded before burst protection runs, so an event that the burst check then
                // drops still suppresses its repeats.
                _suppressionLists[trapData.Fqdn].Add(new SuppressedEvent
                {
                    Fqdn = trapData.Fqdn,
                    EventId = 0,
                    Name = trapData.Name,
                    SentTime = DateTime.Now
                });
            }
            
            ActivateBurstProtection(trapData);
        }

        /// <summary>
        /// Event-log variant: a repeat is one with the same EventId and LogName from the same fqdn.
        /// </summary>
        private void ActivateEventSuppression (string fqdn, EventLogAlarm eventLog)
        {
            lock (_syncInit)
            {
                if (!_isInitialized)
                {
                    InitSuppressionMechanism();
                }
            }

            
            if (IsEventSuppressed(fqdn, eventLog.EventId, eventLog.LogName))
            {
                log.Info("EventsHandler: Event '{0}' with id={1} from {2} is suppressed", eventLog.LogName, eventLog.EventId, fqdn);
                return;
            }
            if (IsListFull(fqdn))
            {
                lock (_syncLists)
                {
                    _suppressionLists[fqdn].RemoveAt(0);
                }                
            }

            lock (_syncLists)
            {
                _suppressionLists[fqdn].Add(new SuppressedEvent
                {
                    Fqdn = fqdn,
                    EventId = eventLog.EventId,
                    Name = eventLog.LogName,
                    SentTime = DateTime.Now
                });
            }
            ActivateBurstProtection(fqdn, eventLog);
        }

        /// <summary>
        /// The check, increment and send all happen under _syncCounter, so trap sends are
        /// serialized. Example: with a threshold of 100, the first 100 events in an interval go
        /// out; the 101st is dropped, raises the Major alarm once and restarts the quiet-cycle
        /// count.
        /// </summary>
        private void ActivateBurstProtection(TrapData trapData)
        {
            lock (_syncCounter)
            {
                if (IsAllowedToSendEvent())
                {
                    _sentEventsCounter++;
                    SendEventAlarm(trapData);
                }
                else //Burst is occured
                {
                    log.Warn("EventsHandler: Burst events occured");
                    _cleanCyclesCounter = 0; //reset this value
                    log.Debug("EventsHandler: _cleanCyclesCounter reset");

                    lock (_syncBurst)
                    {
                        if (!_commitAlarmFlag)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.CompEventViewerDropped, ESeverityType.Major, SnmpDefs.CompEventViewerDroppedText);
                            log.Info("EventsHandler: Burst alarm sent to EMS");
                            _commitAlarmFlag = true;
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Converts the event-log entry to a trap only once it is allowed through, so dropped
        /// entries are never parsed.
        /// </summary>
        private void ActivateBurstProtection(string fqdn, EventLogAlarm eventLog)
        {
            lock (_syncCounter)
            {
                if (IsAllowedToSendEvent())
                {
                    _sentEventsCounter++;
                                      
                    TrapData trapData = new TrapData();
                    trapData.IsSBC = false;
                    trapData.AdditionalInfo1 = eventLog.Level;
                    trapData.AdditionalInfo2 = eventLog.Source;
                    // If DateTime.Parse cannot read TimeCreated, it throws FormatException after
                    // the counter has already been incremented, and nothing is sent.
                    trapData.dateTime = DateTime.Parse(eventLog.TimeCreated);
                    trapData.Fqdn = fqdn;
                    trapData.Name = SnmpDefs.CompEventViewer;
                    // Example: component "X", log "Application", id 1000 gives
                    // "X/Application/1000"; an unknown fqdn gives "/Application/1000".
                    trapData.Source = string.Format("{0}/{1}/{2}", TopologyHandler.Instance.GetComponentName(fqdn), eventLog.LogName, eventLog.EventId);
                    trapData.Text = eventLog.Description;                    
                    trapData.Severity = ESeverityType.Indeterminate;

                    SendEventAlarm(trapData);
                }
                else //Burst is occured
                {
                    log.Warn("EventsHandler: Burst events occured");
                    _cleanCyclesCounter = 0; //reset this value
                    log.Debug("EventsHandler: _cleanCyclesCounter reset");

                    lock (_syncBurst)
                    {
                        if (!_commitAlarmFlag)
                        {
                            AlarmsHandler.Instance.SendAlarm(SnmpDefs.CompEventViewerDropped, ESeverityType.Major, SnmpDefs.CompEventViewerDroppedText);
                            log.Info("EventsHandler: Burst alarm sent to EMS");
                            _commitAlarmFlag = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finishes every outgoing event: it stamps the next UniqID and puts the product type in
        /// front of Source. Example: product "P" with Source "X/App/1" becomes "P\X/App/1", and an
        /// empty Source becomes just "P". SNMP and event viewer sends are synchronous. The email
        /// send runs on Task.Run without being awaited, so its exceptions never reach this caller.
        /// </summary>
        private void SendEventAlarm(TrapData trapData)
        {
            trapData.Type = EAlarmType.other;
            trapData.IsSBC = trapData.IsSBC;
            trapData.UniqID = ++_eventsReferenceID;
            trapData.IsAlarm = false;
            trapData.SourceId = -1;
            trapData.Source = trapData.Source;
            var productType = AlarmsHandler.Instance.GetProductType();
            if (productType.Length > 0)
            {
                trapData.Source = productType + (trapData.Source.Length==0 ? "": "\\" + trapData.Source);
            }

            SnmpEngine.Instance.SendTrap(trapData);
            Task.Run(() => MainAgent.SmtpLayer.EmailHandler.Instance.SendTrap(trapData));
            MainAgent.EventViewerLayer.EventViewerHandler.Instance.SendTrap(trapData);
        }
        
        /// <summary>
        /// Strict less-than, so a threshold of 0 drops every event.
        /// </summary>
        private bool IsAllowedToSendEvent ()
        {
            return (_sentEventsCounter < AppConfig.Instance.SystemConfig.burstProtectionThreshold);
        }

        /// <summary>
        /// Throws ExternalException with ErrorCodes.NotFound when the fqdn has no list, for example
        /// a component added after suppression was set up.
        /// </summary>
        private bool IsListFull (string fqdn)
        {
            lock (_syncLists)
            {
                if (_suppressionLists.TryGetValue(fqdn, out var suppressedList))
                {
                    return (suppressedList.Count() == AppConfig.Instance.SystemConfig.eventSuppressionBufferSize);
                }
                else
                {
                    throw new ExternalException($"The sender '{fqdn}' was not found in the system", ErrorCodes.NotFound);
                }
            }
        }

        /// <summary>
        /// Matches on the exact event id and a case-sensitive, ordinal name comparison. An unknown
        /// fqdn throws, as in IsListFull.
        /// </summary>
        private bool IsEventSuppressed (string fqdn, long eventID, string name)
        {
            lock (_syncLists)
            {
                if (_suppressionLists.TryGetValue(fqdn, out var suppressedList))
                {
                    return suppressedList.Where(e => (e.EventId == eventID && e.Name.Equals(name))).Count() > 0;
                }
                else
                {
                    throw new ExternalException($"The sender '{fqdn}' was not found in the system", ErrorCodes.NotFound);
                }
            }
        }
    }
}
