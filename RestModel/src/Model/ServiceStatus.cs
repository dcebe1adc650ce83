/*
 * Describes one Windows service with the ServiceController status and start-mode enums, plus a
 * DependentServices array of names.
 */
using System.ServiceProcess;

namespace RestModel.Model
{
    public class ServiceStatus
    {
		public string Name { get; set; }
        public ServiceControllerStatus Status { get; set; }
        public string DisplayName { get; set; }
        public ServiceStartMode StartType { get; set; }
        public string[] DependentServices { get; set; }
    }
}
