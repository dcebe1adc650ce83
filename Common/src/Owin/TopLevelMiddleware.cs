/*
 * Outermost middleware that starts a request stopwatch and turns any exception from later stages
 * into a plain 500 response. Invoke stores the stopwatch in the environment under a fixed key and
 * awaits the rest of the pipeline. On failure it hands over to HandleException, which logs the
 * request without headers, rewrites the response and then runs the optional callback.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

namespace Common.Owin
{
    public class TopLevelMiddleware : OwinMiddleware
    {
        private readonly ILogger _logger;
        private readonly Action<IOwinResponse> _runOnUnhandledException;
        private readonly string _responder;

        public TopLevelMiddleware(OwinMiddleware next, ILoggerFactory loggerFactory, string responder)
            : this(next, loggerFactory, null, responder)
        {
        }

        public TopLevelMiddleware(OwinMiddleware next, ILoggerFactory loggerFactory, Action<IOwinResponse> runOnUnhandledException, string responder) : base(next)
        {
            _logger = loggerFactory.CreateLogger("TopLevelMiddleware");
            _runOnUnhandledException = runOnUnhandledException;
            _responder = responder;
        }

        public override async Task Invoke(IOwinContext context)
        {
            //
            // This is the first convenient point to initialize the start time of the request.
            //
            context.Set(@"__RequestReceivedStopWatch__", Stopwatch.StartNew());

            try
            {
                await Next.Invoke(context).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception exception)
            {
                await HandleException(context, exception).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        private async Task HandleException(IOwinContext context, Exception exception)
        {
            try
            {
                int statusCode = (int)HttpStatusCode.InternalServerError;
                string requestString = context.Request.ToDebugString(includeHeaders: false);
                _logger.LogError(exception, "Request failed with {StatusCode} {RequestString}", statusCode, requestString);
                // Headers set by earlier stages are cleared, so the error reply carries only the
                // content type, Client set to false, and Trouter-Responder set to the responder
                // passed at construction.
                context.Response.Headers.Clear();
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = statusCode;
                context.Response.Headers["Client"] = @"false";
                context.Response.Headers["Trouter-Responder"] = _responder;
                // HEAD requests get an empty body; all other methods get the fixed 500 text.
                await context.Response.WriteAsync((context.Request.Method == @"HEAD") ? string.Empty : "500 Internal server error").ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                // The callback runs in finally, so it still gets the response if logging or
                // writing fails. Any such exception then propagates out of Invoke after the
                // callback has run.
                _runOnUnhandledException?.Invoke(context.Response);
            }
        }
    }
}
