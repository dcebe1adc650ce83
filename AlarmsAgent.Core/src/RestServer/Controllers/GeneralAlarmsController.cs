/*
 * Returns the current general alarms collected by the GeneralAlarmManager, under
 * api/alarms/general. A static flag lets only one request run at a time, and concurrent callers
 * get a 400 saying it is already running. If the manager is missing or off, or reading fails, the
 * exception is logged and returned as a 400.
 */
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using RestModel.Response;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/alarms/general")]
    public class GeneralAlarmsController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// Static, so every instance of this controller shares it; 1 marks a request in progress.
        /// </summary>
        private static int _taskAlreadyRunning;

        public GeneralAlarmsController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpGet]
        public GeneralAlarmsResponse GetGeneralAlarms()
        {
            // CompareExchange sets the flag to 1 only when it was 0, so exactly one caller enters.
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                GeneralAlarmsResponse response = new GeneralAlarmsResponse();

                try
                {
                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(EAlarams.GeneralAlarmMonitor, out alarmMgr);
                    // The as-cast gives null for a missing entry or one of another type, and the
                    // check below handles that like an off alarm.
                    GeneralAlarmManager admin = alarmMgr as GeneralAlarmManager;

                    if (admin != null && admin.IsOn())
                    {
                        response.General = admin.GetAllGeneralAlarms();

                        // The finally still clears the flag after this return.
                        return response;
                    }
                    else
                    {
                        throw new Exception($"Alarm '{EAlarams.GeneralAlarmMonitor}' is OFF");
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, "error in GetGeneralAlarms");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);

                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
                }
                finally
                {
                    _taskAlreadyRunning = 0;
                }
            }

            // Reached only when another request held the flag.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"GetGeneralAlarms is already running"));
        }
    }
}
