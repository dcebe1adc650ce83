using AlarmsAgent.Core.RestServer.Validators;
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace AlarmsAgent.Core.RestServer.Controllers
{
    [RoutePrefix("api/status")]
    public class StatusController : ApiController
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Stored here but not read by the ping action.
        /// </summary>
        private Controller _controller;

        public StatusController(Controller controller)
        {
            this._controller = controller;
        }

        [Route("ping")]
        [HttpGet]
        public string GetPing()
        {
            try
            {
                return "I'm alive";
            }
            catch (Exception e)
            {
                log.Error(e, "error in GetPing");
                var message = WebServiceStarter.CreateErrorMessageFromException(e);

                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, message, e));
            }
        }
    }
}
