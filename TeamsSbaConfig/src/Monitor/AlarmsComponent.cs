namespace TeamsSbaConfig.Monitor
{
    /// <summary>
    /// Alarms component - centralized management for services/processes to monitor to make SBA state restarts/kills based on specified config
    /// </summary>
    internal class AlarmsComponent : IAppComponent
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private const string c_name = "Alarms";

        public void Start()
        {
            log.Info("AlarmsComponent: Starting");

            // AlarmsManager is a shared singleton, so only one alarms setup exists across the
            // process.
            AlarmsManager.Instance.Init();

            log.Info("AlarmsComponent: Started");
        }

        public void Stop()
        {
            log.Info("AlarmsComponent: Stopping");

            // This disposes the shared instance. Starting again after Stop depends on Init working
            // on a disposed instance.
            AlarmsManager.Instance.Dispose();

            log.Info("AlarmsComponent: Stopped");
        }

        /// <summary>
        /// Name is the fixed label "Alarms".
        /// </summary>
        public string Name => c_name;
    }
}
