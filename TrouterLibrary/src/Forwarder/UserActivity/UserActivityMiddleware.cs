/*
 * Serves the /useractivity endpoints and passes every other path to the next middleware. A request
 * must first pass the backchannel certificate validator, or it is answered 401. Next, the incoming
 * MS-CV header is extended and placed on the async logging context. A missing processor yields
 * 503. Otherwise, /activity and /disconnection go through the generic Process method. Process
 * checks the product header, deserializes the JSON body into the matching type, calls the
 * processor, and maps each outcome to an HTTP status. The extension method chooses the constructor
 * depending on whether a validator is supplied.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.CommonSchema.Services.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using Common.Logging;
using Common.Owin;
using Microsoft.Skype.Identity.CertificateValidation;
using Microsoft.R9.Extensions.Diagnostics;
using Newtonsoft.Json;
using Owin;

namespace TrouterLibrary.Forwarder.UserActivity
{
    public class UserActivityMiddleware : OwinMiddleware
    {
        private readonly IUserActivityProcessor _userActivityProcessor;
        private readonly IAsyncLoggingContext _asyncLoggingContext;
        private readonly ILogger _logger;
        /// <summary>
        /// Null means no /useractivity request can ever pass authorization.
        /// </summary>
        private readonly Func<IOwinContext, Task<bool>> _backchannelCertValidator;

        /// <summary>
        /// Leaves the validator null. A /useractivity request through this constructor is then
        /// rejected as unauthorized.
        /// </summary>
        public UserActivityMiddleware(OwinMiddleware next,
            IUserActivityProcessor userActivityProcessor,
            ILoggerFactory loggerFactory,
            IAsyncLoggingContext asyncLoggingContext)
            : this(next, userActivityProcessor, null, loggerFactory, asyncLoggingContext)
        {
        }

        public UserActivityMiddleware(OwinMiddleware next,
            IUserActivityProcessor userActivityProcessor,
            Func<IOwinContext, Task<bool>> backchannelCertValidator,
            ILoggerFactory loggerFactory,
            IAsyncLoggingContext asyncLoggingContext)
            : base(next)
        {
            _userActivityProcessor = userActivityProcessor;
            _backchannelCertValidator = backchannelCertValidator;
            _asyncLoggingContext = asyncLoggingContext;
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger("UserActivityMiddleware");
        }

        public override async Task Invoke(IOwinContext context)
        {
            // StartsWithSegments matches whole path segments. "/useractivity/activity" matches
            // with remainingPath "/activity", while "/useractivityx" falls through to the next
            // middleware.
            if (context.Request.Path.StartsWithSegments(new PathString("/useractivity"), out var remainingPath))
            {
                // Authorization comes before every other check, so an unauthenticated caller gets
                // 401 rather than 503 or 400.
                if (_backchannelCertValidator == null ||
                    !(await _backchannelCertValidator(context).ConfigureAwait(false)))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    return;
                }

                // Extend builds a child vector from the caller's MS-CV value. That vector is used
                // in every log line and passed on to the processor.
                CorrelationVector cv = CorrelationVector.Extend(context.Request.Headers.Get("MS-CV"));
                _asyncLoggingContext.Get().SetCorrelationVector(cv.ToString());

                if (_userActivityProcessor == null)
                {
                    await context.WriteAsyncText("UserActivity processing not available.").ConfigureAwait(false);
                    context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                    _logger.LogWarning("UserActivityProcessor not started (CV={CV})", cv);
                    return;
                }

                // Matching is exact, so "/activity/" with a trailing slash or a different letter
                // case lands in the default branch and gets 400.
                switch (remainingPath.Value)
                {
                    case "/activity":
                        // Process returns an HttpStatusCode, which becomes the response status
                        // here. Any error text was already written to the body inside Process.
                        context.Response.StatusCode = (int)(await Process<UserActivityUpdate>(context, cv,
                                (update, productContext) => _userActivityProcessor.ProcessUserActivity(update,
                                    productContext, cv)
                            ).ConfigureAwait(false));
                        break;

                    case "/disconnection":
                        context.Response.StatusCode = (int)(await Process<UserActivityDisconnection>(context, cv,
                                (disconnection, productContext) => _userActivityProcessor.ProcessDisconnectionHint(disconnection,
                                    productContext, cv)
                            ).ConfigureAwait(false));
                        break;

                    default:
                        _logger.LogWarning("Invalid path received: {Path} (CV={CV})", context.Request.Path, cv);
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        break;
                }
            }
            else
            {
                await base.Next.Invoke(context).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Checks run in order, and each failure ends the request: a missing MS-IC3-Product header
        /// gives 400 before the body is read; malformed JSON gives 400 with the parser message; an
        /// empty body gives 400; an ArgumentException from the processor gives 400; any other
        /// exception gives 500. In every failure case, the error text is written to the response
        /// body.
        /// </summary>
        private async Task<HttpStatusCode> Process<T>(IOwinContext context, CorrelationVector cv,
            Func<T, string, Task> process)
            where T : UserActivityCommon
        {
            T requestBody;
            HttpStatusCode result;

            string productContext = context.Request.Headers["MS-IC3-Product"];
            if (productContext == null)
            {
                _logger.LogWarning("Bad request {Path}: {Message} (CV={CV})",
                    context.Request.Path, "Product context missing", cv);
                await context.WriteAsyncText("Product context needs to be specified in the request.")
                    .ConfigureAwait(false);

                return HttpStatusCode.BadRequest;
            }

            // Disposing the StreamReader also closes the request body stream, so later code cannot
            // read the body again.
            using (var reader = new StreamReader(context.Request.Body))
            using (var jsonReader = new JsonTextReader(reader))
            {
                try
                {
                    requestBody = new JsonSerializer().Deserialize<T>(jsonReader);
                }
                catch (JsonException je)
                {
                    await context.WriteAsyncText(je.Message).ConfigureAwait(false);

                    _logger.LogWarning("Bad request {Path}: {Message} (CV={CV})",
                        context.Request.Path, je.Message, cv);
                    return HttpStatusCode.BadRequest;
                }
            }

            // An empty body deserializes to null rather than throwing, so it needs its own check.
            if (requestBody == null)
            {
                await context.WriteAsyncText("Request content empty.")
                    .ConfigureAwait(false);

                _logger.LogWarning("Bad request {Path}: {Message} (CV={CV})",
                    context.Request.Path, "Request content empty", cv);
                return HttpStatusCode.BadRequest;
            }

            try
            {
                // The connection and endpoint ids are attached before processing, so any logging
                // inside the processor carries them.
                _asyncLoggingContext.Get()
                    .SetConnectionId(requestBody.ConnectionId)
                    .SetEndpointId(requestBody.Endpoint);

                await process(requestBody, productContext).ConfigureAwait(false);
                // OK means the processor call completed. Forwarding to the activity service runs
                // in the background and can still fail afterwards.
                result = HttpStatusCode.OK;
            }
            catch (ArgumentException ae)
            {
                // Argument errors from the processor are treated as client mistakes: 400 with the
                // exception message.
                await context.WriteAsyncText(ae.Message).ConfigureAwait(false);

                _logger.LogWarning("Bad request {Path}: {Message} (EPID={EPID}, CID={CID}, CV={CV})",
                    context.Request.Path, ae.Message, requestBody.Endpoint, requestBody.ConnectionId, cv);
                return HttpStatusCode.BadRequest;
            }
            catch (Exception e)
            {
                // Anything else is logged with its stack trace and returned as 500, with the
                // exception message in the body.
                _logger.LogError(e, "Unexpected error in processing {Path} (EPID={EPID}, CID={CID}, CV={CV})",
                    context.Request.Path, requestBody.Endpoint, requestBody.ConnectionId, cv);
                await context.WriteAsyncText(e.Message).ConfigureAwait(false);
                return HttpStatusCode.InternalServerError;
            }

            return result;
        }
    }

    public static class UserActivityMiddlewareExtensions
    {
        /// <summary>
        /// A non-null validator goes to the five-argument constructor. A null one goes to the
        /// four-argument constructor, which sets the validator to null itself.
        /// </summary>
        public static IAppBuilder UseUserActivityMiddleware(this IAppBuilder app,
            IUserActivityProcessor userActivityProcessor,
            Func<IOwinContext, Task<bool>> backchannelCertValidator,
            ILoggerFactory loggerFactory,
            IAsyncLoggingContext asyncLoggingContext)
        {

            if (backchannelCertValidator != null)
            {
                app.UseMiddleware<UserActivityMiddleware>(userActivityProcessor, backchannelCertValidator,
                    loggerFactory, asyncLoggingContext);
            }
            else
            {
                app.UseMiddleware<UserActivityMiddleware>(userActivityProcessor, loggerFactory, asyncLoggingContext);
            }

            return app;
        }
    }
}
