/*
 * Describes a Windows service by name, display name and ServiceControllerStatus, and adds an array
 * of role names and an activity level string.
 */
using System.ServiceProcess;

namespace TeamsSbaConfig.Model.Responses
{
    public class CsWindowsServiceResponse
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public ServiceControllerStatus Status { get; set; }
        public string[] RoleName { get; set; }
        public string ActivityLevel { get; set; }
    }
}
