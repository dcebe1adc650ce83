/*
 * Configures the internal private network at startup by having InternalPrivateNetworkController
 * reapply its saved parameters. Start blocks until that async work ends and logs any failure as a
 * warning instead of throwing. The controller is disposed when the using block exits. Stop does
 * nothing.
 */
using System;
using NLog;
using TeamsSbaConfig.Controllers;
using TeamsSbaConfig.PowerShellHosting;

namespace TeamsSbaConfig.Util
{
    internal class InternalPrivateNetwork : IAppComponent
    {
        private const string c_name = "InternalPrivateNetwork";
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public InternalPrivateNetwork()
        {
        }

        public string Name => c_name;

        public void Start()
        {
            try
            {
                // Call async method from _sync_ environment - careful...
                using (var internalPrivateNetworkcontroller = new InternalPrivateNetworkController(new PowerShellHostSettings()))
                {
                    // A failure here arrives as an AggregateException and is caught below.
                    internalPrivateNetworkcontroller.ConfigureSavedParams().Wait();
                }
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to start configuring internal private network");
            }
        }

        public void Stop()
        {
        }
    }
}
