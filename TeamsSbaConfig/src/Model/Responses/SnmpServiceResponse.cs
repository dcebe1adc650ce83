/*
 * Extends SnmpServiceRequestResponse with the current ServiceControllerStatus of the service.
 */
using System.ServiceProcess;
using TeamsSbaConfig.Model.Requests;

namespace TeamsSbaConfig.Model.Responses
{
    public class SnmpServiceResponse:SnmpServiceRequestResponse
    {
        public ServiceControllerStatus ServiceStatus { get; set; }
    }
}
