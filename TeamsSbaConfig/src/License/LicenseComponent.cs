/*
 * Ties the license subsystem to the application's start/stop cycle. Start subscribes to license
 * changes before it initializes the shared license manager, and each change is passed on to the
 * alarms manager. Stop unsubscribes before it disposes the manager.
 */
using TeamsSbaConfig.Monitor;

namespace TeamsSbaConfig.License
{
    class LicenseComponent : IAppComponent
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        const string c_name = "License";
        public string Name => c_name;

        public void Start()
        {
            log.Info($"{nameof(LicenseComponent)}: Starting");
            LicenseManager.Instance.LicenseChanged += Instance_LicenseChanged;
            LicenseManager.Instance.Init();
            log.Info($"{nameof(LicenseComponent)}: Started");
        }

        private void Instance_LicenseChanged(object sender, LicenseEventArgs e)
        {
            AlarmsManager.Instance.LicenseChanged(e.HasLicense, e.ExpirationDate);
        }

        public void Stop()
        {
            log.Info($"{nameof(LicenseComponent)}: Stopping");
            // Detaching first means no further change reaches the alarms manager once Stop has
            // begun.
            LicenseManager.Instance.LicenseChanged -= Instance_LicenseChanged;
            LicenseManager.Instance.Dispose();
            log.Info($"{nameof(LicenseComponent)}: Stopped");
        }
    }
} 
