using System.Net;
using System.Net.Http;
using System.Web.Http;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.ServerLogic;

namespace PublicOvocConnectorService.RestServer.Controllers
{
    [RoutePrefix("api/status")]
    public class StatusController : ApiController
    {
        private readonly ConnectorService _service;

        public StatusController(ConnectorService service)
        {
            _service = service;
        }

        /// <summary>
        /// Keep-alive: answers when the service started, so a restart can be told.
        /// </summary>
        [Route("ping")]
        [HttpGet]
        public PingResponse GetPing()
        {
            return new PingResponse { ServiceUpTime = _service.ServiceUpTime };
        }

        /// <summary>
        /// The address the public OVOC assigned to the tunnel; 404 until one is assigned.
        /// </summary>
        [Route("assignedIp")]
        [HttpGet]
        public OvocControllerIp GetAssignedIp()
        {
            string ip = _service.TunDeviceHandler.AssignedIp;
            if (string.IsNullOrEmpty(ip))
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound, "No address is assigned yet"));
            }
            return new OvocControllerIp { IpAddress = ip };
        }
    }
}
