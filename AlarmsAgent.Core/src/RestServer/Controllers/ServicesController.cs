/*
 * Lists services that are not running, as gathered by the ServicesManager registered under
 * ServiceAlarm, at api/alarms/services. A static flag admits only one request at a time and
 * answers concurrent callers with a 400. A missing or off manager, or any failure while reading,
 * is logged and returned as a 400.
 */
using AlarmsAgent.Core.Alarms.Services;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Response;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/alarms/services")]
    public class ServicesController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// Static, so instances of this controller share it; WindowsServiceStatusController keeps
        /// its own separate flag.
        /// </summary>
        private static int _taskAlreadyRunning;

        public ServicesController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpGet]
        public ServicesResponse GetServices()
        {
            // Only the caller that changes the flag from 0 to 1 proceeds.
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                ServicesResponse response = new ServicesResponse();

                try
                {
                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(RestModel.Model.EAlarams.ServiceAlarm, out alarmMgr);
                    // Null when the entry is absent or not a ServicesManager, and the check below
                    // treats that the same as an off alarm.
                    ServicesManager service = alarmMgr as ServicesManager;

                    if (service != null && service.IsOn())
                    {
                        response.Services = service.GetAllNotRunningServices();

                        return response;
                    }
                    else
                    {
                        throw new Exception($"Alarm '{RestModel.Model.EAlarams.ServiceAlarm}' is OFF");
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, "error in GetServices");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);

                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
                }
                finally
                {
                    // Cleared after both the return and the error path.
                    _taskAlreadyRunning = 0;
                }
            }

            // Reached only when the flag was already set.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"GetServices is already running"));
        }
    }
}
