using System.Web.Http;
using NLog;
using PublicOvocConnectorService.Model.Rest;
using PublicOvocConnectorService.ServerLogic;

namespace PublicOvocConnectorService.RestServer.Controllers
{
    [RoutePrefix("api/alarms")]
    public class AlarmsController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly ConnectorService _service;

        public AlarmsController(ConnectorService service)
        {
            _service = service;
        }

        /// <summary>
        /// The active alarms of the tun device and the websocket.
        /// </summary>
        [Route("")]
        [HttpGet]
        public AdminAlarms GetAlarms()
        {
            AdminAlarms alarms = new AdminAlarms();
            alarms.Alarms.AddRange(_service.AlarmHandler.GetActiveAlarms());
            log.Info("AlarmsController: {0} active alarms", alarms.Alarms.Count);
            return alarms;
        }
    }
}
