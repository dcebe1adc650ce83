/*
 * Receives event log alarms that client agents post under api/alarms/eventLog/{sender}. A single
 * event goes, with the sender name upper-cased, to ClientAgentHandler.HandleEvent. A past-hours
 * report is instead turned straight into one alarm through AlarmsHandler.SendAlarm, using the
 * event log alarm id and text from SnmpDefs and the severity carried in the request.
 */
using MainAgent.SnmpLayer;
using TeamsSbaConfig.WebServer.Validation;
using NLog;
using Newtonsoft.Json;
using RestModel.Model;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using MainAgent.ServerLogic;

namespace MainAgent.Controllers
{
    [RoutePrefix("api/alarms/eventLog")]
    public class ClientEventLogAlarmController : BaseController
    {
        public ClientEventLogAlarmController() : base("alarms/eventLog") { }
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sends event log alarms 
        /// </summary>
        /// <param name="event_log"></param>
        /// <returns></returns>
        [ValidateModel]
        [CheckModelForNull]
        [Route("{sender}")]
        [HttpPost]
        public async Task<IHttpActionResult> SendAlarm(string sender, [FromBody]EventLogAlarm event_log)
        {

            log.Debug("ClientEventLogAlarmController: Received event log from sender '{0}': {1}", sender, JsonConvert.SerializeObject(event_log));
            try
            {
                // Upper-casing the sender means the handler gets the same name whatever letter
                // case the URL used.
                ClientAgentHandler.Instance.HandleEvent(event_log, sender.ToUpper());
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed to handle event log. " + ex.Message);
            }


            // Awaiting an already completed Task returns at once, so the action does no real
            // asynchronous work.
            return await Task.FromResult<IHttpActionResult>(Ok());
        }
        /// <summary>
        /// Sends past hour events
        /// </summary>
        /// <param name="past_hour"></param>
        /// <returns></returns>
        [ValidateModel]
        [CheckModelForNull]
        [Route("pastHours/{sender}")]
        [HttpPost]
        public async Task<IHttpActionResult> PastHour(string sender, [FromBody]EventLogPastHoursAlarm past_hour)
        {

            log.Debug("ClientEventLogAlarmController: Received past hour events from sender '{0}': {1}", sender, JsonConvert.SerializeObject(past_hour));
            // Only the Severity field of the body is used. Unlike SendAlarm above, no try/catch
            // surrounds this call, so an exception here is not turned into a response through
            // ThrowErrorResponse.
            AlarmsHandler.Instance.SendAlarm(SnmpDefs.CompEventLogAlarm, past_hour.Severity, SnmpDefs.CbCompEventLogAlarmText, sender.ToUpper());

            return await Task.FromResult<IHttpActionResult>(Ok());
        }
    }
}
