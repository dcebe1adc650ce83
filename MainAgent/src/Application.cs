using MainAgent.Config;
using MainAgent.EventViewerLayer;
using MainAgent.LicenseManager;
using MainAgent.PowerShellLayer;
using MainAgent.ServerLogic;
using MainAgent.SmtpLayer;
using MainAgent.SnmpLayer;
using MainAgent.SQLiteDBAccessLayer;
using MainAgent.WebServerForAgents;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MainAgent
{
    /// <summary>
    /// The service: starts the components in the order they depend on each other and stops them
    /// in reverse. SNMP starts only once the EMS settings and the serial number are known; until
    /// then a thread waits for oSignalInitEvent, which POST api/emsSettings sets.
    /// </summary>
    public class Application
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static volatile bool isSnmpInitilized = false;
        public static AutoResetEvent oSignalInitEvent = new AutoResetEvent(false);

        private readonly List<IAppComponent> _components = new List<IAppComponent>();
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

        public void Start()
        {
            log.Info("Application: starting");
            _ = AppConfig.Instance.SystemConfig;
            DbSchema.CreateIfNew(ServerLogicDefs.ConfigFolder);
            SnmpEngine.Instance.InitMibDefs();

            StartComponent(new MessagingLayerComp());
            if (IsSnmpConfigured())
            {
                StartComponent(new SnmpComp());
                isSnmpInitilized = true;
            }
            else
            {
                log.Info("Application: SNMP waits for the EMS settings and the serial number");
                new Thread(WaitForSnmpSettings) { IsBackground = true, Name = "SnmpInit" }.Start();
            }
            StartComponent(new ServerLogicComp());
            EventViewerHandler.Instance.Init();
            Task.Run(() => LicenseHandler.Instance.StartLicenseUpdate());
            StartComponent(new PowerShellComp());
            StartComponent(new WebServerComp());
            log.Info("Application: started");
        }

        public void Stop()
        {
            log.Info("Application: stopping");
            _stopping.Cancel();
            oSignalInitEvent.Set();
            lock (_components)
            {
                for (int i = _components.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        _components[i].Stop();
                        log.Info("Application: '{0}' stopped", _components[i].Name);
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Application: failed to stop '{0}'", _components[i].Name);
                    }
                }
                _components.Clear();
            }
            log.Info("Application: stopped");
        }

        private void StartComponent(IAppComponent component)
        {
            log.Info("Application: starting '{0}'", component.Name);
            component.Start();
            lock (_components)
            {
                _components.Add(component);
            }
        }

        private static bool IsSnmpConfigured()
        {
            return DbUtilsWrapper.GetSnmpSettings() != null && DBUtils.GetSettingByName(DbDefs.SerialNumberKey).Length >= 6;
        }

        private void WaitForSnmpSettings()
        {
            while (!_stopping.IsCancellationRequested)
            {
                oSignalInitEvent.WaitOne();
                if (_stopping.IsCancellationRequested)
                {
                    return;
                }
                if (!IsSnmpConfigured())
                {
                    log.Info("Application: EMS settings saved, SNMP still waits for the serial number");
                    continue;
                }

                try
                {
                    StartComponent(new SnmpComp());
                    isSnmpInitilized = true;
                    TopologyHandler.Instance.UpdateSnmpLayer();
                    AlarmsHandler.Instance.UpdateSnmpLayer();
                    return;
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Application: failed to start SNMP");
                }
            }
        }
    }
}
