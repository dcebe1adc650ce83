/*
 * Returns the system information produced by the shared Controller's SysInfoHandler, under
 * api/systemInfo. No concurrency guard is applied, and a failure is logged and returned as a 400.
 */
using NLog;
using RestModel.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/systemInfo")]
    public class SystemInfoController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Controller _controller;

        public SystemInfoController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("")]
        [HttpGet]
        public async Task<SystemInformation> GetSystemInfo()
        {
            SystemInformation info = null;

            try
            {
                // The await rethrows any exception from the handler here, so it reaches the catch
                // and becomes a 400; that is the only path on which info would stay null.
                info = await _controller.SysInfoHandler.GetSystemInformation();
            }
            catch (Exception e)
            {
                log.Error(e, "error in GetSystemInfo");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }

            return info;
        }
    }
}
