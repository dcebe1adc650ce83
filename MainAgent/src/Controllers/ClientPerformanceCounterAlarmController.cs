/*
 * Accepts performance counter alarms posted by a client agent and hands them to
 * ClientAgentHandler, keyed by the sender named in the route.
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
    [RoutePrefix("api/alarms/performanceCounters")]
    public class ClientPerformanceCounterAlarmController : BaseController
    {
        public ClientPerformanceCounterAlarmController() : base("alarms/performanceCounters") { }
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sends performance counter alarms
        /// </summary>
        /// <param name="counters"></param>
        /// <returns></returns>
        [ValidateModel]
        [CheckModelForNull]
        [Route("{sender}")]
        [HttpPost]
        public async Task<IHttpActionResult> SendAlarm(string sender, [FromBody]PerformanceCounterAlarm counters)
        {
           
            // The payload is serialized for this line even when debug output is off, since the
            // argument is built before the call.
            log.Debug("ClientPerformanceCounterAlarmController: Received performance counter alarms from sender '{0}': {1}", sender, JsonConvert.SerializeObject(counters));
            // The sender is upper-cased so one machine maps to one key whatever case it posts
            // with.
            ClientAgentHandler.Instance.HandlePerformanceCounterAlarms(counters, sender.ToUpper());
            return await Task.FromResult<IHttpActionResult>(Ok());
        }

    }
}
