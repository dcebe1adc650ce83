/*
 * Accepts service alarms that a client agent posts to api/alarms/services/{sender}. It logs the
 * body as JSON, passes the alarms with the sender name upper-cased to
 * ClientAgentHandler.HandleServiceAlarms, and then answers 200 OK.
 */
using MainAgent.ServerLogic;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using Newtonsoft.Json;
using RestModel.Model;
using System.Threading.Tasks;
using System.Web.Http;


namespace MainAgent.Controllers
{
    [RoutePrefix("api/alarms/services")]
    public class ClientServiceAlarmController : BaseController
    {
        /// <summary>
        /// The name passed to the base class is the singular alarms/service, while the route prefix
        /// uses services.
        /// </summary>
        public ClientServiceAlarmController() : base("alarms/service") { }
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sends service alarms
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        [ValidateModel]
        [CheckModelForNull]
        [Route("{sender}")]
        [HttpPost]
        public async Task<IHttpActionResult> SendAlarm(string sender, [FromBody]ServicesAlarm services)
        {
            log.Debug("ClientServiceAlarmController: Received services alarms from sender '{0}': {1}", sender, JsonConvert.SerializeObject(services));
            // Any exception thrown by the handler leaves the action unhandled, because no
            // try/catch is present.
            ClientAgentHandler.Instance.HandleServiceAlarms(services, sender.ToUpper());

            return await Task.FromResult<IHttpActionResult>(Ok());
        }
    }
}
