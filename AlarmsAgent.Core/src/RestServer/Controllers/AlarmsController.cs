/*
 * Exposes two POST endpoints under api/alarms that act on the shared Controller's SystemAlarms
 * map, which is keyed by EAlarams. One endpoint starts or stops a single alarm remotely, and the
 * other reports the on/off state of every alarm. Any exception is logged, turned into a message by
 * WebServiceStarter.CreateErrorMessageFromException and returned as a 400 response.
 */
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/alarms")]
    public class AlarmsController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// The lock object is created per controller instance, so it serializes only calls made
        /// through the same instance.
        /// </summary>
        private object _sync;

        public AlarmsController(Controller controller)
        {
            _controller = controller;
            _sync = new object();
        }

        [Route("onOff/{alarmType}")]
        [HttpPost]
        public void TurnOffOrOnAlarm([FromUri]EAlarams alarmType, [FromBody]OnOffAlarm request)
        {
            try
            {
                lock (_sync)
                {
                    IAlarm alarmMgr;
                    // TryGetValue leaves alarmMgr null when alarmType is not in the map, and that
                    // null is passed on as is to StartAlarmRemote or StopAlarmRemote.
                    _controller.SystemAlarms.TryGetValue(alarmType, out alarmMgr);

                    // TurnOn true starts the alarm and false stops it.
                    if (request.TurnOn)
                    {
                        _controller.StartAlarmRemote(alarmType, alarmMgr);
                    }
                    else if (!request.TurnOn)
                    {
                        _controller.StopAlarmRemote(alarmType, alarmMgr);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "error in TurnOffOrOnAlarm");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }
        }

        [Route("status")]
        [HttpPost]
        public AlarmsStatus GetAlarmsStatus()
        {
            AlarmsStatus status = new AlarmsStatus();

            try
            {
                foreach (var alarm in _controller.SystemAlarms)
                {
                    // Each alarm adds one entry that maps its EAlarams key to its current IsOn
                    // result.
                    status.OnOffAlarms.Add(alarm.Key, alarm.Value.IsOn());
                }
            }
            catch (Exception e)
            {
                log.Error(e, "error in GetAlarmsStatus");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }

            return status;
        }
    }
}
