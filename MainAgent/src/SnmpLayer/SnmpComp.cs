using NLog;

namespace MainAgent.SnmpLayer
{
    class SnmpComp : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public SnmpComp()
        {
        }

        public string Name
        {
            get
            {
                return "Snmp Layer";
            }
        }

        public void Start()
        {
            log.Info("Starting SNMP Layer ");
            SnmpEngine.Instance.Init();
            log.Info("SNMP Layer started");
        }

        public void Stop()
        {

        }
    }
}
