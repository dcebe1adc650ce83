/*
 * Reports which performance counters are currently in alarm, under api/alarms/performanceCounters,
 * by asking the PerformanceCountersMgr held in the shared Controller's SystemAlarms map. No
 * concurrency guard is applied. When the manager is missing, of another type or off, or its call
 * throws, the error is logged and returned as a 400.
 */
using AlarmsAgent.Core.Alarms.PerformanceCounters;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/alarms/performanceCounters")]
    public class PerformanceCountersController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;

        public PerformanceCountersController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpGet]
        public PerformanceCounterAlarm GetActivePerformanceCounters()
        {
            // Assigned only on the success path, because every other path throws before reaching
            // the return.
            PerformanceCounterAlarm result = null;

            try
            {
                IAlarm alarmMgr;
                _controller.SystemAlarms.TryGetValue(EAlarams.PerformanceCounter, out alarmMgr);
                // Null when the entry is absent or not a PerformanceCountersMgr, and the check
                // below treats that the same as an off alarm.
                PerformanceCountersMgr counterMgr = alarmMgr as PerformanceCountersMgr;
                if (counterMgr != null && counterMgr.IsOn())
                {
                    result = counterMgr.GetPerformanceCountersOnAlarms();
                }
                else
                {
                    throw new Exception($"Alarm '{EAlarams.PerformanceCounter}' is OFF");
                }
            }
            catch (Exception e)
            {
                log.Error(e, "error in GetActivePerformanceCounters");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }

            return result;
        }
    }
}
