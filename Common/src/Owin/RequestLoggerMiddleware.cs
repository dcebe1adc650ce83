/*
 * Middleware that logs each request at debug level on entry, then at trace level on exit with the
 * status code and the elapsed milliseconds.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.Threading.Tasks;

namespace Common.Owin
{
    public class RequestLoggerMiddleware : OwinMiddleware
    {
        private readonly ILogger _logger;

        public RequestLoggerMiddleware(OwinMiddleware next, ILoggerFactory loggerFactory) : base(next)
        {
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger("RequestLogger");
        }

        public override async Task Invoke(IOwinContext context)
        {
            // The request text is formatted only when trace or debug logging is enabled. Otherwise
            // an empty string is logged, which avoids the formatting cost.
            string requestString = (_logger.IsEnabled(LogLevel.Trace) || _logger.IsEnabled(LogLevel.Debug)) ? context.Request.ToDebugString(includeHeaders: false) : string.Empty;
            DateTime started = DateTime.UtcNow;
            _logger.LogDebug(requestString);
            try
            {
                await Next.Invoke(context).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                // This runs in finally, so the exit line is written even when a later stage
                // throws. The status falls back to 0 when there is no response object, and the
                // time is truncated to whole milliseconds.
                int time = (int)(DateTime.UtcNow - started).TotalMilliseconds;
                string label = string.Empty;
                int statusCode = context.Response?.StatusCode ?? 0;
                _logger.LogTrace("{StatusCode} {Time}ms {RequestString}{Label}", statusCode, time, requestString, label);
            }
        }
    }
}
