/*
 * Accepts general alarms that a client agent posts to api/alarms/general/{sender}. It logs the
 * body as JSON, passes the alarms with the sender name upper-cased to
 * ClientAgentHandler.HandleGeneralAlarms, and then answers 200 OK.
 */
using MainAgent.ServerLogic;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using Newtonsoft.Json;
using RestModel.Model;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace MainAgent.Controllers
{
    [RoutePrefix("api/alarms/general")]
    public class ClientGeneralAlarmController : BaseController
    {
        public ClientGeneralAlarmController() : base("alarms/general") { }
        private static readonly Logger log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Sends general alarms from clients
        /// </summary>
        /// <param name="generalAlarms"></param>
        /// <returns></returns>
        [ValidateModel]
        [CheckModelForNull]
        [Route("{sender}")]
        [HttpPost]
        public async Task<IHttpActionResult> SendAlarm(string sender, [FromBody]GeneralAlarms generalAlarms)
        {

            log.Debug("ClientGeneralAlarmController: Received general alarms from sender '{0}': {1}", sender, JsonConvert.SerializeObject(generalAlarms));

            // No try/catch wraps this call, so an exception from the handler is not routed through
            // ThrowErrorResponse the way it is in the event log controller.
            ClientAgentHandler.Instance.HandleGeneralAlarms(generalAlarms, sender.ToUpper());

            return await Task.FromResult<IHttpActionResult>(Ok());
        }
    }
}
