/*
 * Action filter that stops any Web API request whose model state is invalid. It answers 400 Bad
 * Request with every error message joined by "|" and logs the same text as a warning. Because it
 * sets the Response, the action does not run. Valid requests pass through unchanged.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using NLog;

namespace TeamsSbaConfig.WebServer.Validation
{
    public class ValidateModelAttribute : ActionFilterAttribute
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var state = actionContext.ModelState;
            if (!state.IsValid)
            {
                var q = state.Values.SelectMany(v => v.Errors);
                string allErrorMessages =
                    $"Invalid request: {string.Join("|", q.Select(e => !string.IsNullOrEmpty(e.ErrorMessage) ? e.ErrorMessage : e.Exception != null ? e.Exception.Message : "unknown error"))}";
                log.Warn(allErrorMessages);
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, allErrorMessages);
            }
        }
    }

}
