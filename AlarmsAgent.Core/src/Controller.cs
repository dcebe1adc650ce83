using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.Alarms.EventViewer;
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.Alarms.PerformanceCounters;
using AlarmsAgent.Core.Alarms.Services;
using AlarmsAgent.Core.RestServer;
using NLog;
using RestModel.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AlarmsAgent.Core
{
    /// <summary>
    /// The agent itself: reads the alarms XML, owns the alarm managers, the REST server and the
    /// system information handler. Start and Stop do what the service's OnStart and OnStop do.
    /// </summary>
    public class Controller
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read from the current directory, which the service start sets to the program folder.
        /// </summary>
        public const string c_alarmsConfigFileName = "AlarmsConfig.xml";

        /// <summary>
        /// The alarms XML; the managers read their settings and their on/off state from here.
        /// </summary>
        public static AlarmsConfig AlarmsConfig { get; private set; }

        public Dictionary<EAlarams, IAlarm> SystemAlarms { get; private set; }

        public SysInfoHandler SysInfoHandler { get; private set; }

        private WebServiceStarter _webServiceStarter;

        public Controller()
        {
            SystemAlarms = new Dictionary<EAlarams, IAlarm>();
            SysInfoHandler = new SysInfoHandler();
            _webServiceStarter = new WebServiceStarter(this);
        }

        public void Start()
        {
            log.Info("Controller: starting");
            _ = AppConfig.Instance.SystemConfig;
            LoadAlarmsConfig();
            InitAlarms();
            _webServiceStarter.Start(AppConfig.Instance.SystemConfig.WebServiceBaseUrl);
            SysInfoHandler.Start();
            log.Info("Controller: started");
        }

        /// <summary>
        /// Stops the REST server first, so no request reaches an alarm being disposed.
        /// </summary>
        public void Stop()
        {
            log.Info("Controller: stopping");
            _webServiceStarter.Stop();
            SysInfoHandler.Stop();
            foreach (var alarm in SystemAlarms)
            {
                try
                {
                    if (alarm.Value.IsOn())
                    {
                        alarm.Value.Dispose();
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, "Controller: error stopping alarm '{0}'", alarm.Key);
                }
            }
            log.Info("Controller: stopped");
        }

        /// <summary>
        /// Switches an alarm on and runs its Init; an alarm already on is left running, since Init
        /// may not run twice.
        /// </summary>
        public void StartAlarmRemote(EAlarams alarmType, IAlarm alarm)
        {
            if (alarm == null)
            {
                throw new ArgumentException($"Alarm '{alarmType}' is not known");
            }
            if (alarm.IsOn())
            {
                log.Info("Alarm '{0}' is already on", alarmType);
                return;
            }
            alarm.Init();
            alarm.SetOnOff(true);
            log.Info("Alarm '{0}' switched on", alarmType);
        }

        /// <summary>
        /// Switches an alarm off and disposes it; an alarm that stays on (the general alarms) is
        /// left running.
        /// </summary>
        public void StopAlarmRemote(EAlarams alarmType, IAlarm alarm)
        {
            if (alarm == null)
            {
                throw new ArgumentException($"Alarm '{alarmType}' is not known");
            }
            if (!alarm.IsOn())
            {
                log.Info("Alarm '{0}' is already off", alarmType);
                return;
            }
            alarm.SetOnOff(false);
            if (alarm.IsOn())
            {
                log.Info("Alarm '{0}' is always on", alarmType);
                return;
            }
            alarm.Dispose();
            log.Info("Alarm '{0}' switched off", alarmType);
        }

        private void LoadAlarmsConfig()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(AlarmsConfig));
            using (StreamReader reader = new StreamReader(c_alarmsConfigFileName))
            {
                AlarmsConfig = (AlarmsConfig)serializer.Deserialize(reader);
            }
            log.Info("Controller: alarms configuration read from '{0}'", Path.GetFullPath(c_alarmsConfigFileName));
        }

        private void InitAlarms()
        {
            SystemAlarms.Clear();
            SystemAlarms.Add(EAlarams.GeneralAlarmMonitor, new GeneralAlarmManager());
            SystemAlarms.Add(EAlarams.EventViewer, new EventViewerManager());
            SystemAlarms.Add(EAlarams.EventViewerPastHours, new EventViewerPastHoursManager());
            SystemAlarms.Add(EAlarams.PerformanceCounter, new PerformanceCountersMgr());
            SystemAlarms.Add(EAlarams.ServiceAlarm, new ServicesManager());

            foreach (var alarm in SystemAlarms)
            {
                if (alarm.Value.IsOn())
                {
                    alarm.Value.Init();
                }
                else
                {
                    log.Info("Alarm '{0}' is off", alarm.Key);
                }
            }
        }
    }
}
