using System.Web.Http;
using NLog;
using PublicOvocConnectorService.Config;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.ServerLogic;

namespace PublicOvocConnectorService.RestServer.Controllers
{
    [RoutePrefix("api/ovocPublicInfo")]
    public class OvocPublicInfoController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly ConnectorService _service;

        public OvocPublicInfoController(ConnectorService service)
        {
            _service = service;
        }

        [Route("")]
        [HttpGet]
        public OvocPublicInfo GetPublicInfo()
        {
            SystemConfig config = AppConfig.Instance.SystemConfig;
            return new OvocPublicInfo
            {
                PublicIP = config.publicOvocIP,
                WsUserName = config.websocketUser,
                WsPassword = config.websocketPassword,
                SerialNumber = config.serialNumber
            };
        }

        /// <summary>
        /// Saves the public OVOC connection in the configuration and reconnects with it.
        /// </summary>
        [Route("")]
        [HttpPost]
        public IHttpActionResult SetPublicInfo([FromBody] OvocPublicInfo info)
        {
            if (info == null)
            {
                return BadRequest("No public OVOC information in the request");
            }
            log.Info("OvocPublicInfoController: public OVOC '{0}' user '{1}' serial number '{2}'", info.PublicIP, info.WsUserName, info.SerialNumber);

            SystemConfig config = AppConfig.Instance.SystemConfig;
            config.publicOvocIP = info.PublicIP;
            config.websocketUser = info.WsUserName;
            config.websocketPassword = info.WsPassword;
            config.serialNumber = info.SerialNumber;
            AppConfig.Instance.Save();

            _service.RestartConnection();
            return Ok();
        }
    }
}
