/*
 * Start only reads PowerShellSettings.Instance and discards the value, while Stop disposes that
 * same shared instance; Name supplies the component's display text.
 */
using NLog;

namespace MainAgent.PowerShellLayer
{
    class PowerShellComp : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public PowerShellComp()
        {

        }

        public string Name
        {
            get { return "Power Shell"; }
        }

        public void Start()
        {
            log.Info("Starting powershell RunSpace");
            var runSpace = PowerShellSettings.Instance;
        }

        public void Stop()
        {
            PowerShellSettings.Instance.Dispose();
        }
    }
}
