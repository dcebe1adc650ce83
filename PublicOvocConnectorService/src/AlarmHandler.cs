using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.RestApiClient;

namespace PublicOvocConnectorService.ServerLogic.Handler
{
    /// <summary>
    /// Debounces alarms per AlarmEventType and forwards changes to the monitor agent as JSON; all
    /// state changes happen under _syncAlarms.
    /// </summary>
    internal class AlarmHandler
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last severity sent per event type, indexed by (int)AlarmEventType, so enum values must
        /// run from zero without gaps.
        /// </summary>
        private ESeverityType[] _alarmStates;
        /// <summary>
        /// Severity seen since a send was scheduled for that type; Cleared means no send is
        /// scheduled.
        /// </summary>
        private ESeverityType[] _pendingAlarms;
        private object _syncAlarms = new object();
        private List<AdminAlarm> _activeAlarms;

        public AlarmHandler()
        {
            _alarmStates = new ESeverityType[Enum.GetNames(typeof(AlarmEventType)).Length];

            for (int a = 0; a< _alarmStates.Length; a++)
            {
                _alarmStates[a] = ESeverityType.Cleared;
            }

            _pendingAlarms = new ESeverityType[Enum.GetNames(typeof(AlarmEventType)).Length];
            for (int a = 0; a < _alarmStates.Length; a++)
            {
                _pendingAlarms[a] = ESeverityType.Cleared;
            }

            _activeAlarms = new List<AdminAlarm>();
        }

        /// <summary>
        /// The first non-Cleared event for a type schedules a delayed send; later events in the
        /// window only overwrite the pending severity. A Cleared event goes out at once if it
        /// differs from the sent state.
        /// </summary>
        public void AlarmEvent(object sender, AlarmEventArgs ev)
        {
            lock (_syncAlarms)
            {
                ev.Canceled = false;
                if (_pendingAlarms[(int)ev.Type] == ESeverityType.Cleared)
                {
                    if (ev.Severity > ESeverityType.Cleared)
                    {
                        _pendingAlarms[(int)ev.Type] = ev.Severity;

                        AsynchSend(ev);
                        return;
                    }
                }
                else
                {
                    // A Cleared event inside the window puts the pending slot back to Cleared, so
                    // the delayed send drops out; the clear is then handled below like any other.
                    _pendingAlarms[(int)ev.Type] = ev.Severity;
                    if (ev.Severity == ESeverityType.Cleared)
                    {
                        _log.Info(string.Format("AlarmHandler: Alarm Event type = {0} clear pending list", ev.Type));
                    }
                    else
                    {
                        return;
                    }
                }

                // Reached only when the event is Cleared or lower, so in practice this sends
                // clears straight away.
                if (ev.Severity != _alarmStates[(int)ev.Type])
                {
                    _log.Info(string.Format("AlarmHandler: Alarm Event type = {0} severity = {1}", ev.Type, ev.Severity));

                    _alarmStates[(int)ev.Type] = ev.Severity;
                    SendAlarm(ev);
                }
                else
                {
                    _log.Debug(string.Format("AlarmHandler: Alarm Event type = {0} ignored due to equal state", ev.Type));
                }
            }
        }

        /// <summary>
        /// async void, so an exception thrown after the await is not returned to any caller.
        /// </summary>
        public async void AsynchSend(AlarmEventArgs ev)
        {
            // Three second debounce window; a burst of Major then Cleared within it sends no Major.
            await Task.Delay(3000);
            lock (_syncAlarms)
            {
                ESeverityType pend = _pendingAlarms[(int)ev.Type];
                if (pend == ESeverityType.Cleared)
                {
                    return;
                }

                _pendingAlarms[(int)ev.Type] = ESeverityType.Cleared;

                if (pend != _alarmStates[(int)ev.Type])
                {
                    _log.Info(string.Format("AsynchSend: Alarm Event type = {0} severity = {1}", ev.Type, pend));

                    // The stored state and the reported severity come from pend, the latest
                    // severity seen in the window; the other payload fields come from ev.
                    _alarmStates[(int)ev.Type] = pend;
                    SendAlarm(ev);
                }
                else
                {
                    _log.Debug(string.Format("AsynchSend: Alarm Event type = {0} ignored due to equal state", ev.Type));
                }
            }
        }

        /// <summary>
        /// Returns the live list and not a copy; callers read it without taking _syncAlarms.
        /// </summary>
        public List<AdminAlarm> GetActiveAlarms()
        {
            return _activeAlarms;
        }

        /// <summary>
        /// Keeps one AdminAlarm per source: a Cleared event removes it from the active list, but it
        /// is still posted to report the clear.
        /// </summary>
        private bool SendAlarm(AlarmEventArgs ev)
        {
            // SingleOrDefault throws if two entries share a Source; the add-only-when-absent
            // branch keeps that from happening.
            AdminAlarm al = _activeAlarms.SingleOrDefault(r => r.Source == ev.Type.ToString());
            if (al != null)
            {
                if (_alarmStates[(int)ev.Type] == ESeverityType.Cleared)
                {
                    _activeAlarms.Remove(al);
                }
            }
            else
            {
                al = new AdminAlarm();
                al.Name = AppConfig.Instance.SystemConfig.alarmName;
                al.IsBoardAlarm = false;
                al.Type = "Alarm";
                al.Source = ev.Type.ToString();
                _activeAlarms.Add(al);
            }

            al.AlarmTime = DateTime.Now.ToString();
            al.Severity = _alarmStates[(int)ev.Type];
            al.Text = ev.Txt;
            al.Component = ServerLogicDefs.OvocConnectorComponentName;

            AdminAlarms adminAlarms = new AdminAlarms();
            adminAlarms.Alarms.Add(al);

            string url = string.Format(ServerLogicDefs.UrlRequestForSendAlarm, AppConfig.Instance.SystemConfig.monitorAgentUrl);
            string method = RestApiDefs.MethodPost;
            string body = JsonConvert.SerializeObject(adminAlarms);

            // Fire and forget: the result and any exception of the request are never observed, and
            // the method returns true whether or not the post succeeds.
            Task.Run(() =>
            {
                return RestApiAccess.SendRestRequest(url, method, body, null);
            });

            return true;
        }
    }
}
