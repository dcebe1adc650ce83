using System.ServiceProcess;

namespace RestModel.Model
{
    /// <summary>
    /// Status and StartMode use the System.ServiceProcess enums directly, so their numeric values
    /// follow that library.
    /// </summary>
    public class ServiceItem
    {
        public string ServiceName { get; set; }
        public ServiceControllerStatus Status { get; set; }
        public ServiceStartMode StartMode { get; set; }
        public ESeverityType Severity { get; set; }
    }
}
