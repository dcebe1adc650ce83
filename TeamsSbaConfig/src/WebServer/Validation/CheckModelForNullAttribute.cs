using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using NLog;

namespace TeamsSbaConfig.WebServer.Validation
{
    /// <summary>
    /// Action filter that answers 400 before the action runs when one of its arguments is null,
    /// such as a missing or unreadable body.
    /// </summary>
    public class CheckModelForNullAttribute : ActionFilterAttribute
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var nullArguments = actionContext.ActionArguments.Where(a => a.Value == null).Select(a => a.Key).ToList();
            if (nullArguments.Count > 0)
            {
                string message = $"Invalid request: '{string.Join("', '", nullArguments)}' can't be null";
                log.Warn(message);
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, message);
            }
        }
    }
}
