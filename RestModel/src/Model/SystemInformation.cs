/*
 * Describes a machine by FQDN, IP addresses, OS version, component type and uptime; all are
 * strings except the address list, which stays null unless set.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class SystemInformation
    {
        public string MachineFqdn { get; set; }
        public List<string> IpAddresses { get; set; }
        public string OsVersion { get; set; }
        public string ComponentType { get; set; }
        public string UpTime { get; set; }
    }
}
