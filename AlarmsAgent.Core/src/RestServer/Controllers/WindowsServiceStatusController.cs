/*
 * Starts or stops a named Windows service, and lists service statuses, under
 * api/windowServiceStatus. The POST action talks to the Service Control Manager directly through
 * ServiceController, while the GET action reads from the ServicesManager registered under
 * ServiceAlarm. Both actions share one static flag, so a start/stop request and a status read
 * never overlap, and any overlapping caller gets a 400. Requests that would not change the service
 * state are only logged as warnings, and failures are logged and returned as 400 responses.
 */
using AlarmsAgent.Core.Alarms;
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.Alarms.Services;
using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using RestModel.Model;
using RestModel.Response;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/windowServiceStatus")]
    public class WindowsServiceStatusController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// Static and shared by SetWindowsServiceStatus and GetWindowsServiceStatus across all
        /// instances; it holds 1 while either of them runs.
        /// </summary>
        private static int _taskAlreadyRunning;

        public WindowsServiceStatusController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpPost]
        public void SetWindowsServiceStatus(SetWindowsServiceStatusRequest request)
        {
            // CompareExchange admits exactly one caller by turning 0 into 1, and the others fall
            // through to the "already running" response.
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                GeneralAlarmsResponse response = new GeneralAlarmsResponse();

                // Never changed in this method, so failures here are always reported as 400.
                var httpStatusCode = HttpStatusCode.BadRequest;

                try
                {
                    // An error while reading Status, for example for a service name that cannot be
                    // found, reaches the catch and becomes a 400.
                    ServiceController serviceController = new ServiceController(request.Service);
                    // Stopped and StopPending both count as stopped; any other state, such as
                    // StartPending or Paused, is treated as running.
                    if (serviceController.Status.Equals(ServiceControllerStatus.Stopped) || serviceController.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        if (request.StartService)
                        {
                            log.Info("WindowsServiceStatusController: SetWindowsServiceStatus going to start service {0}.", request.Service);
                            // Start only sends the request and returns without waiting for the
                            // service to reach Running.
                            serviceController.Start();
                        }
                        else
                        {
                            log.Warn("WindowsServiceStatusController: SetWindowsServiceStatus service {0} is already stopped.", request.Service);
                        }                        
                    }
                    else if (!request.StartService) // service is running and need to stop it
                    {
                        // Reached for any non-stopped state when a stop was requested, and Stop
                        // likewise returns without waiting for Stopped.
                        log.Info("WindowsServiceStatusController: SetWindowsServiceStatus going to stop service {0}.", request.Service);
                        serviceController.Stop();
                    }
                    else
                    {
                        // Start was requested, but the service is already in a non-stopped state,
                        // so nothing is changed.
                        log.Warn("WindowsServiceStatusController: SetWindowsServiceStatus service {0} is already running.", request.Service);
                    }
                    serviceController.Dispose();
                    // The finally still clears the shared flag after this return.
                    return;
                }
                catch (Exception e)
                {
                    log.Error(e, $"error in SetWindowsServiceStatus ");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);
                    throw new HttpResponseException(Request.CreateErrorResponse(httpStatusCode, message, e));
                }
                finally
                {
                    _taskAlreadyRunning = 0;
                }
            }

            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"SetWindowsServiceStatus is already running"));
        }

        [Route("")]
        [HttpGet]
        public List<ServiceStatus> GetWindowsServiceStatus()
        {
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                List<ServiceStatus> response = new List<ServiceStatus>();

                try
                {
                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(RestModel.Model.EAlarams.ServiceAlarm, out alarmMgr);
                    ServicesManager service = alarmMgr as ServicesManager;

                    // Unlike ServicesController, only a missing manager is rejected here, so the
                    // status list is returned whether or not the alarm is on.
                    if (service != null)
                    {
                        return service.GetServicesStatus();
                    }
                    else
                    {
                        throw new Exception($"Alarm '{RestModel.Model.EAlarams.ServiceAlarm}' is OFF");
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, $"error in GetWindowsServiceStatus");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);
                    throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
                }
                finally
                {
                    _taskAlreadyRunning = 0;
                }
            }

            // Reached when either action in this controller already holds the shared flag.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"GetWindowsServiceStatus is already running"));
        }
    }
}
