// Stand-in for ServiceController.WaitForStatus (System.ServiceProcess): waits until the service of the service
// control manager stand-in (services.json) has the status.

using System.Threading;

namespace System.ServiceProcess
{
    public static class ServiceControllerWaitExtensions
    {
        /// <exception cref="System.TimeoutException">The service did not reach the status in time.</exception>
        public static void WaitForStatus(this ServiceController controller, ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            controller.Refresh();
            while (controller.Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                {
                    throw new System.TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
                controller.Refresh();
            }
        }
    }
}
