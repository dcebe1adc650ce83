/*
 * Provides a POST endpoint under api/debuging that hands the posted GeneralAlarmsConfig to the
 * GeneralAlarmManager's UpdateGeneralAlarmsConfig. The action is marked AllowAnonymous and
 * CheckModelForNull. It returns 200 OK on success and a logged 400 on any exception.
 */
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/debuging")]
    public class DebuggingController : ApiController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;        

        public DebuggingController(Controller controller)
        {
            this._controller = controller;
        }

        [HttpPost]
        [Route("UpdateAlarmsConfiguration")]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IHttpActionResult> LoadGeneralAlarmsConfig([FromBody]GeneralAlarmsConfig alarmsConfig)
        {
            log.Info("DebuggingController: Going to load Admin monitor config");

            try
            {
                IAlarm alarmMgr;
                // If the GeneralAlarmMonitor entry is missing or is not a GeneralAlarmManager, the
                // next call throws, and the catch reports that as a 400.
                _controller.SystemAlarms.TryGetValue(EAlarams.GeneralAlarmMonitor, out alarmMgr);
                (alarmMgr as GeneralAlarmManager).UpdateGeneralAlarmsConfig(alarmsConfig);
            }
            catch (Exception e)
            {
                log.Error(e, "error in UpdateGeneralAlarmsConfig");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }

            // The work runs synchronously, and the result is only wrapped in an already completed
            // task.
            return Task.FromResult((IHttpActionResult)Ok());
        }
    }
}
