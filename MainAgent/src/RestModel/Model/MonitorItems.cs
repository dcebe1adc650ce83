/*
 * Models for Windows service monitoring and host details. Service status and start mode use the
 * ServiceController enums from System.ServiceProcess.
 */
using System.Collections.Generic;
using System.ServiceProcess;

namespace RestModel.Model
{
    public class ServiceItem
    {
        public string ServiceName { get; set; }
        public ServiceControllerStatus Status { get; set; }
        public ServiceStartMode StartMode { get; set; }
        public ESeverityType Severity { get; set; }
    }

    public class ServicesAlarm
    {
        public List<ServiceItem> Services { get; set; }
    }

    public class ServiceStatus
    {
        public string Name { get; set; }
        public ServiceControllerStatus Status { get; set; }
        public string DisplayName { get; set; }
        public ServiceStartMode StartType { get; set; }
        /// <summary>
        /// Holds plain strings rather than nested ServiceStatus objects.
        /// </summary>
        public string[] DependentServices { get; set; }
    }

    public class SystemInformation
    {
        public string MachineFqdn { get; set; }
        public List<string> IpAddresses { get; set; }
        public string OsVersion { get; set; }
        public string ComponentType { get; set; }
        /// <summary>
        /// UpTime is a string, not a TimeSpan, so its format is set by whoever fills it.
        /// </summary>
        public string UpTime { get; set; }
    }
}
