/*
 * Accepts a POST with a new certificate white list and hands it to the GeneralAlarmManager found
 * in the shared Controller's SystemAlarms map. A static flag lets only one request run this at a
 * time, and a concurrent caller gets a 400 saying it is already running. The manager must exist
 * and be on. If it is missing, off or reports failure, the exception is logged and returned as an
 * error response.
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
    [RoutePrefix("api/certWhiteList")]
    public class CertWhiteListController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;
        /// <summary>
        /// Static, so every instance of this controller shares it: 0 means idle and 1 means a
        /// request is inside SetCertWhiteList.
        /// </summary>
        private static int _taskAlreadyRunning;

        public CertWhiteListController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpPost]
        public void SetCertWhiteList(SetCertWhiteListRequest request)
        {
            // CompareExchange writes 1 only when the value is 0 and returns the old value, so
            // exactly one caller sees 0 and enters; the others fall through to the "already
            // running" response.
            if (Interlocked.CompareExchange(ref _taskAlreadyRunning, 1, 0) == 0) // Task is not running. now only one task will be running
            {
                GeneralAlarmsResponse response = new GeneralAlarmsResponse();

                // Stays BadRequest unless the manager reports failure, which switches it to
                // InternalServerError just before the throw.
                var httpStatusCode = HttpStatusCode.BadRequest;

                try
                {
                    IAlarm alarmMgr;
                    _controller.SystemAlarms.TryGetValue(EAlarams.GeneralAlarmMonitor, out alarmMgr);
                    // The as-cast yields null when the entry is missing or of another type, and
                    // the check below treats that like an off alarm.
                    GeneralAlarmManager admin = alarmMgr as GeneralAlarmManager;

                    if (admin != null && admin.IsOn())
                    {
                        if (admin.SetCertificateWhiteList(request))
                        {
                            log.Info("SetCertWhiteList succeed to set new list in config");
                            // Returning from inside try still runs the finally, so the flag is
                            // cleared on success too.
                            return;
                        }
                        else
                        {
                            httpStatusCode = HttpStatusCode.InternalServerError;
                            throw new Exception("Failed to set certificate white list");
                        }
                    }
                    else
                    {
                        throw new Exception($"Alarm '{EAlarams.GeneralAlarmMonitor}' is OFF");
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, $"error in SetCertWhiteList ");
                    var message = WebServiceStarter.CreateErrorMessageFromException(e);
                    throw new HttpResponseException(Request.CreateErrorResponse(httpStatusCode, message, e));
                }
                finally
                {
                    // Reset on both the success and the error path so the next request can enter.
                    _taskAlreadyRunning = 0;
                }
            }

            // Reached only when CompareExchange found the flag already set, because the guarded
            // block always returns or throws.
            throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, $"SetCertWhiteList is already running"));
        }
    }
}
