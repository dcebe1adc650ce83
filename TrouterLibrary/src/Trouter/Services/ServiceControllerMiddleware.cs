/*
 * An OWIN middleware that handles only requests whose path starts with "/<service version>/" and
 * passes all others to the next middleware. It serves three routes. GET or POST on ".../a"
 * authenticates and allocates a connection. POST on ".../h" returns a fixed health reply. Any
 * ".../f/<connectionId>..." path forwards a request toward a connected client. Allocation checks
 * for a redirect first, then for blocking and throttling, and only then asks the service to
 * allocate. Forwarding accepts callers with a valid certificate on an mTLS port; otherwise,
 * requests carrying a token header are handled as client-to-client messages, which are authorized,
 * checked against the connection owner and relayed to a forwarder host. Configuration is read
 * through the options monitor's CurrentValue at each use, so changes take effect on later
 * requests.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common.Config;
using Common.DataStructures;
using Common.Owin;
using Common.RoutingTable;
using Common.Text;
using Common.Util;
using Common.WebSocketTunnel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Redaction;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.Throttlers;
using SocketIO.Sockets;

namespace TrouterLibrary.Trouter.Services
{
    public class ServiceControllerMiddleware : OwinMiddleware
    {
        // EventNameClient2Client specifies the formatted message name used to log client2client request telemetry events.
        public const string EventNameClient2Client = "EventClient2Client";

        private readonly ILoggerFactory _loggerFactory;
        private readonly IOptionsMonitor<ITrouterConfiguration> _config;
        private readonly Common.Util.IHealthProbe _healthProbe;
        private readonly IService _service;
        private readonly IPolicyController _policyController;
        private readonly IMappingUpdater _conMappingUpdater;
        private readonly IRequestSender _requestSender;
        private readonly ILogger _logger;
        /// <summary>
        /// Route prefix built from the service version, for example "/v4/" for version "v4"; Invoke
        /// matches it with an ordinal, case-sensitive comparison.
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// Validator passed to the client certificate cache when Forward checks a caller on an mTLS
        /// port.
        /// </summary>
        private readonly Func<X509Certificate2, Task> _mtlsBackendCertValidator;
        private readonly Func<X509Certificate2, Task> _trustedClientCertValidator;
        private readonly IEnvironmentInfo _environmentInfo;
        private readonly ITrouterMetrics _metrics;
        private readonly IRedactorProvider _redactorProvider;
        /// <summary>
        /// Private port of the secondary instance endpoint; a request arriving on this port passes
        /// the same port check as one on the configured mTLS port.
        /// </summary>
        private readonly int _instanceLocalPort;
        private readonly ITrouterPerfCounters _perfCounters;
        /// <summary>
        /// Built over the same options monitor, so its limits follow configuration changes; it is
        /// consulted only after the health probe check passes.
        /// </summary>
        private readonly IRateThrottler _allocationRateThrottler;
        private readonly ILogger _client2ClientEventLogger;
        /// <summary>
        /// allocationRequestMetric is used to keep track of the number of allocation requests, the number of successful (finished) requests, the number of failures, etc.
        /// </summary>
        private readonly AllocationRequestMetric _allocationRequestMetric;

        /// <summary>
        /// Most dependencies are checked with Throws.IfNull and fail construction when null;
        /// healthProbe, trustedCertValidator, environmentInfo and redactorProvider are stored
        /// without that check.
        /// </summary>
        public ServiceControllerMiddleware(
            OwinMiddleware next,
            ILoggerFactory loggerFactory,
            IOptionsMonitor<ITrouterConfiguration> config,
            Common.Util.IHealthProbe healthProbe,
            IService svc,
            IPolicyController policyController,
            IMappingUpdater conMappingUpdater,
            IRequestSender requestSender,
            Func<X509Certificate2, Task> mtlsCertValidator,
            Func<X509Certificate2, Task> trustedCertValidator,
            IEnvironmentInfo environmentInfo,
            ITrouterPerfCounters perfCounters,
            IMeter meter,
            ITrouterMetrics metrics,
            IRedactorProvider redactorProvider)
            : base(next)
        {
            _loggerFactory = Throws.IfNull(loggerFactory, nameof(loggerFactory));
            // The logger category is "ServiceCtrl" followed by the service version, so each
            // version's middleware logs under its own name.
            _logger = loggerFactory.CreateLogger("ServiceCtrl" + svc.Version);
            _config = Throws.IfNull(config, nameof(config));
            _healthProbe = healthProbe;
            _service = Throws.IfNull(svc, nameof(svc));
            _policyController = Throws.IfNull(policyController, nameof(policyController));
            _conMappingUpdater = Throws.IfNull(conMappingUpdater, nameof(conMappingUpdater));
            _requestSender = Throws.IfNull(requestSender, nameof(requestSender));

            _mtlsBackendCertValidator = Throws.IfNull(mtlsCertValidator, nameof(mtlsCertValidator));
            _trustedClientCertValidator = trustedCertValidator;

            _environmentInfo = environmentInfo;
            _redactorProvider = redactorProvider;

            _instanceLocalPort = environmentInfo.PrivatePort(InstanceEndpoint.Secondary);
            _perfCounters = Throws.IfNull(perfCounters, nameof(perfCounters));
            _metrics = Throws.IfNull(metrics, nameof(metrics));

            _prefix = "/" + _service.Version + "/";
            _allocationRateThrottler = new AllocationRateThrottler(_config);

            _client2ClientEventLogger = loggerFactory.CreateLogger(EventNameClient2Client);
            _allocationRequestMetric = Metric.CreateAllocationRequestMetric(Throws.IfNull(meter, nameof(meter)));
        }

        /// <summary>
        /// Trailing slashes are trimmed before splitting. For example, "/v4/a/" becomes "/v4/a",
        /// which splits into ["", "v4", "a"] (three parts), while "/v4/f/abc/x" gives five parts
        /// with parts[3] = "abc". A bare "/v4/" gives two parts and falls through to the next
        /// middleware.
        /// </summary>
        public override Task Invoke(IOwinContext context)
        {
            if (context.Request.Path.Value.StartsWith(_prefix, StringComparison.Ordinal))
            {
                var method = context.Request.Method;
                var parts = context.Request.Path.Value.TrimEnd('/').Split('/');
                // The allocation route matches only when the version segment is "v4" ignoring
                // case; other HTTP methods on this path skip the else-if branches and reach the
                // next middleware.
                if (parts.Length == 3 && parts[1].ToLowerInvariant() == "v4" && parts[2] == "a")
                {
                    if (method == "POST"
                        ||
                        method == "GET")
                    {
                        return AuthAndAllocate(context);
                    }
                }
                else if (parts.Length == 3 && parts[2] == "h" && method == "POST")
                {
                    return Health(context);
                }
                else if (parts.Length > 3 && parts[2] == "f" && !String.IsNullOrEmpty(parts[3]))
                {
                    return Forward(context);
                }
            }

            return Next.Invoke(context);
        }

        /// <summary>
        /// Records "Started" and then exactly one of "Redirected", "Blocked", "Finished" or
        /// "Failed". The redirect check runs first, so a configured redirect wins even while
        /// allocations are blocked.
        /// </summary>
        public async Task AuthAndAllocate(IOwinContext context)
        {
            _perfCounters.AllocationRequest();
            _allocationRequestMetric.Add(1, _service.Version, "AuthAndAllocate", "Started");
            if (RedirectIfRequired(context, out var res))
            {
                _logger.LogInformation("Don't allocate, but redirect");
                _allocationRequestMetric.Add(1, _service.Version, "AuthAndAllocate", "Redirected");
                await res.ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (CheckIfAllocationsNotAllowed(context, out res))
            {
                _logger.LogInformation("Allocations are blocked");
                _allocationRequestMetric.Add(1, _service.Version, "AuthAndAllocate", "Blocked");
                await res.ConfigureAwait(continueOnCapturedContext: false);
            } else
            {
                var handshakeRequest = new HandshakeRequest(context.Request);
                var allocRes = await _service.AuthAndAllocate(handshakeRequest).ConfigureAwait(continueOnCapturedContext: false);
                // Caching is disabled for both the success and the failure response.
                context.DoNotCache();
                if (allocRes.IsValid)
                {
                    _logger.LogDebug("Allocation valid. ConnectionId " + allocRes.AuthAllocation.Allocation.ConnectionId + ", CCID " + allocRes.AuthAllocation.Allocation.ConnectedClientID);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 200;
                    string json = allocRes.AuthAllocation.ToJsonString();
                    await context.WriteAsyncText(json).ConfigureAwait(continueOnCapturedContext: false);
                    _allocationRequestMetric.Add(1, _service.Version, "AuthAndAllocate", "Finished");
                }
                else
                {
                    // These query values are used only to make the failure log line traceable.
                    string epid = handshakeRequest.Query("epid");
                    string corId = handshakeRequest.Query("cor_id");
                    string conNum = handshakeRequest.Query("con_num");
                    _logger.LogInformation("Allocation failed with status code {StatusCode} (epid={epid}, cor_id={corid}, con_num={connum})", allocRes.StatusCode, epid, corId, conNum);
                    _allocationRequestMetric.Add(1, _service.Version, "AuthAndAllocate", "Failed");
                    await context.WriteAsyncStatusCode(allocRes.StatusCode, logLtsvTitle: false).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
        }

        /// <summary>
        /// Sets task to the write of an empty 302 response with a connection-close header and
        /// returns true. When false, task stays null and nothing is written. redirHost is passed by
        /// ref, so the helper can change the host that ends up in Location.
        /// </summary>
        protected bool RedirectIfRequired(IOwinContext context, out Task task)
        {
            task = null;
            string redirHost = _config.CurrentValue.AllocationRedirectHost;
            if (Util.IsRedirectNeeded(_config.CurrentValue.DrainConnectedBeforeTimestampMsec, _config.CurrentValue.DrainAllConnectionsHost, ref redirHost, _config.CurrentValue.AllocationRedirectRegex, context.Request.Headers["User-Agent"]))
            {
                _perfCounters.AllocationRedirect();
                context.Response.StatusCode = 302;
                context.Response.Headers["Location"] = redirHost.TrimEnd('/') + context.Request.Uri.PathAndQuery;
                context.Response.SetConnectionCloseHeader();
                context.DoNotCache();
                task = context.WriteAsyncText("");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Has two tiers. A hard block (config flag, stopped service, or a drain timestamp still in
        /// the future) writes a 503 with a connection-close header and counts as rejected. A soft
        /// refusal (health probe not ready, or the throttler refusing) writes a service-unavailable
        /// response without that header and counts as throttled.
        /// </summary>
        protected bool CheckIfAllocationsNotAllowed(IOwinContext context, out Task task)
        {
            task = null;

            if (_config.CurrentValue.BlockAllocations ||
                _service.Stopped ||
                _config.CurrentValue.DrainConnectedBeforeTimestampMsec > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                _perfCounters.AllocationRejected();
                context.Response.SetConnectionCloseHeader();
                context.DoNotCache();
                task = context.WriteAsyncStatusCode(HttpStatusCode.ServiceUnavailable, logLtsvTitle: false);
                return true;
            }

            // A null probe makes the left side null rather than false, so the probe is then
            // ignored. IsAllow is evaluated only when the probe does not report unready.
            if (_healthProbe?.IsReadyForNewConnection() == false || !_allocationRateThrottler.IsAllow())
            {
                _perfCounters.AllocationThrottled();
                task = context.WriteAsyncServiceUnavailable();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The body is the JSON string literal "ok", including its quotes.
        /// </summary>
        public Task Health(IOwinContext context)
        {
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = 200;
            context.DoNotCache();

            _perfCounters.HealthRequest();

            return context.WriteAsyncText(@"""ok""");
        }

        /// <summary>
        /// The connection id comes from segment 3 of the untrimmed path, which Invoke already
        /// checked is non-empty. FinalResponse starts as a 500 generated by "Server", so a response
        /// exists even if no later step replaces it.
        /// </summary>
        public async Task Forward(IOwinContext context)
        {
            var reqCtx = new TrouterRequestContext(_loggerFactory)
            {
                ConnectionId = context.Request.Path.Value.Split('/')[3],
                HttpMethod = context.Request.Method,
                PathAndQuery = DecodeSpecialChars(context.Request.Path.Add(context.Request.QueryString)),
                FinalResponse = new TrouterResponseContext(0, "Server", 500),
            };

            if (!await IsValidMtlsClientCert(context).ConfigureAwait(continueOnCapturedContext: false))
            {
                // Not MTLS, might be a client2client message
                if (context.Request.Headers.ContainsKey("X-Skypetoken") ||
                    context.Request.Headers.ContainsKey("Authorization"))
                {
                    await ProcessClient2ClientRequest(context, reqCtx).ConfigureAwait(continueOnCapturedContext: false);
                    return;
                }

                context.Response.Headers.CopyIfContainedInSource(context.Request.Headers, "trouter-request");
                context.Response.Headers["Trouter-Responder"] = "Server";
                context.Response.Headers["Client"] = "false";

                await context.WriteAsyncStatusCode(HttpStatusCode.Unauthorized, logLtsvTitle: false).ConfigureAwait(continueOnCapturedContext: false);
                return;
            }

            // On the mTLS path, the caller's headers are copied, but Connection and
            // Trouter-Forwarded-For are dropped before the request reaches the service.
            reqCtx.CopyHeaders(context);
            reqCtx.RequestHeaders.Remove("Connection");
            reqCtx.RequestHeaders.Remove("Trouter-Forwarded-For");

            // If the body cannot be read, the method stops without writing anything more here.
            if (!await reqCtx.GetRequestBody(context, "Server").ConfigureAwait(continueOnCapturedContext: false))
            {
                return;
            }

            // The request id is read from the OWIN environment under the key "__RequestId__".
            var requestId = context.Get<int>("__RequestId__");

            var res = await _service.Forward(
                requestId,
                reqCtx.ConnectionId,
                reqCtx.RequestHeaders,
                reqCtx.HttpMethod,
                reqCtx.PathAndQuery,
                reqCtx.RequestBodyAsString,
                reqCtx.RequestStopwatch,
                TrouterRequestSource.Other
            ).ConfigureAwait(continueOnCapturedContext: false);

            Exception sendException = null;

            // PrepareToSend and the header copy may throw on a malformed client response. The
            // exception is kept, the partly set headers are cleared, and a 502 is written instead
            // of the body.
            try
            {
                res.PrepareToSend();
                context.Response.StatusCode = res.Status;
                foreach (var kvp in res.Headers)
                {
                    // Content-Type is matched case-insensitively and routed to the ContentType
                    // property; every other header is set by name.
                    if (kvp.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.ContentType = kvp.Value;
                    }
                    else
                    {
                        context.Response.Headers[kvp.Key] = kvp.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                sendException = ex;
            }

            if (sendException != null)
            {
                _logger.LogInformation("Invalid response received from upstream client {ConnectionId}:\r\n{Exception}", reqCtx.ConnectionId, sendException);

                context.Response.Headers.Clear();
                context.Response.Headers.CopyIfContainedInSource(context.Request.Headers, "trouter-request");
                context.Response.Headers["Trouter-Responder"] = "Server";
                context.Response.Headers["Client"] = "false";

                await context.WriteAsyncStatusCode(HttpStatusCode.BadGateway, logLtsvTitle: false).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                await context.WriteAsyncText(res.Body).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// username starts as null and stays null unless authentication runs. The finally block
        /// always writes whatever FinalResponse holds and emits the event, metric and log, whether
        /// validation fails, authorization fails, or an exception propagates.
        /// </summary>
        private async Task ProcessClient2ClientRequest(IOwinContext context, TrouterRequestContext reqCtx)
        {
            string username = null;
            _logger.LogInformation($"Will process client2client request for connection {reqCtx.ConnectionId} to {reqCtx.ShortUrl}");
            try
            {
                reqCtx.SetRequestHeaders(context);

                // If validation of the delivery parameters fails, no authentication or sending
                // happens, and the finally block writes the current FinalResponse.
                if (reqCtx.TryValidateAndSetDeliveryParameters(_config, "Server"))
                {
                    (HttpStatusCode status, username) = await AuthenticateClient2ClientRequest(context, reqCtx).ConfigureAwait(continueOnCapturedContext: false);

                    if (status != HttpStatusCode.OK)
                    {
                        // The user is logged only as the Base64Url form of a SHA-256 hash of the
                        // username.
                        _logger.LogInformation($"{reqCtx.LogPrefix()} Client2client request from user '{Base64Url.Encode(Sha256Creator.Create(username))}' is not authorized with code {status}");
                        reqCtx.FinalResponse.SetResponse("Server", (int)status, false, false);
                        return;
                    }

                    if (await reqCtx.GetRequestBody(context, "Server").ConfigureAwait(continueOnCapturedContext: false))
                    {
                        // Token headers are removed after authentication so they are not passed to
                        // the forwarder.
                        reqCtx.RequestHeaders.Remove("X-Skypetoken");
                        reqCtx.RequestHeaders.Remove("Authorization");
                        await SendClient2ClientRequestToForwarder(reqCtx, context.Request.Scheme).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }
            finally
            {
                await reqCtx.ProcessResponse(context, "Server").ConfigureAwait(continueOnCapturedContext: false);
                reqCtx.CalculateOverhead();
                TimeSpan time = reqCtx.RequestStopwatch.Elapsed;
                // The event logger gets elapsed milliseconds rounded up by GetElapsedMs, while the
                // metric below gets TotalMilliseconds truncated by the cast.
                _client2ClientEventLogger.Client2ClientEvent(_redactorProvider, reqCtx.ConnectionId, context.Request.Headers["User-Agent"], username, reqCtx.FinalResponse.GeneratedBy, reqCtx.FinalResponse.StatusCode, GetElapsedMs(time), reqCtx.Mode, reqCtx.Priority, GetElapsedMs(reqCtx.Overhead));
                _metrics.SendClient2ClientRequestMetric((long)time.TotalMilliseconds, reqCtx.FinalResponse.GeneratedBy, reqCtx.FinalResponse.StatusCode, reqCtx.FinalResponse.IsReceivedFromNetwork);
                _logger.LogInformation($"{reqCtx.LogPrefix()} response for client2client request - {reqCtx.FinalResponse.StatusCode}:" + reqCtx.FinalResponse.GeneratedBy + ":" + (reqCtx.FinalResponse.IsReceivedFromNetwork ? "Received from network" : "Generated locally"));
            }
        }

        private async Task SendClient2ClientRequestToForwarder(TrouterRequestContext reqCtx, string scheme)
        {
            string url = $"{scheme}://{_config.CurrentValue.ForwarderCName}:{_config.CurrentValue.PortForwarder}{reqCtx.PathAndQuery}";
            // here we don't process status codes specifically, we forward then
            _logger.LogInformation($"{reqCtx.LogPrefix()} Sending client2client request to forwarder {url}");
            var response = await _requestSender.SendDirectlyAsync(
                new Uri(url),
                reqCtx,
                new RequestParameters()).ConfigureAwait(continueOnCapturedContext: false);
            reqCtx.FinalResponse = response;
            if (!reqCtx.FinalResponse.IsReceivedFromNetwork)
            {
                reqCtx.FinalResponse.IsFromClient = false;
                reqCtx.FinalResponse.GeneratedBy = "Server";
            }
        }

        /// <summary>
        /// The policy controller authorizes against the "ccid" query value. On OK with a non-null
        /// hash, the path regex is checked first and then connection ownership. Otherwise Forbidden
        /// becomes 429 (logged as throttling), OK becomes 401, and any other status passes through;
        /// the username returned in that branch is null.
        /// </summary>
        private async Task<(HttpStatusCode status, string username)> AuthenticateClient2ClientRequest(IOwinContext context, TrouterRequestContext reqCtx)
        {
            var handshakeRequest = new HandshakeRequest(context.Request);
            (HttpStatusCode status, string username, _, _) = await _policyController.AuthorizeAsync(handshakeRequest, handshakeRequest.Query("ccid"), ActionType.Request).ConfigureAwait(continueOnCapturedContext: false);
            byte[] usernameHash = Sha256Creator.Create(username);
            var usernameHashBase64 = Base64Url.Encode(usernameHash);
            if (status == HttpStatusCode.OK && usernameHash != null)
            {
                try
                {
                    // path allowed?
                    if (!PathMatchesAllowedClient2ClientRegexp(reqCtx.ShortUrl, usernameHashBase64))
                    {
                        return (HttpStatusCode.Unauthorized, username);
                    }

                    var statusCode = await ConnectionIdBelongsToSameUser(usernameHash, reqCtx.ConnectionId).ConfigureAwait(continueOnCapturedContext: false);
                    if (statusCode != HttpStatusCode.OK)
                    {
                        return (statusCode, username);
                    }

                    _logger.LogDebug("{reqCtx} Client2client request from user '{usernameHashBase64}' is authorized", reqCtx.LogPrefix(), usernameHashBase64);
                    return (HttpStatusCode.OK, username);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation($"{reqCtx.LogPrefix()} Internal error - {ex}");
                    throw;
                }
            }
            else
            {
                if (status == HttpStatusCode.Forbidden)
                {
                    _logger.LogInformation($"{reqCtx.LogPrefix()} Client2client request from user '{usernameHashBase64}' hits throttling limit");
                    status = HttpStatusCode.TooManyRequests;
                }
                else if (status == HttpStatusCode.OK)
                {
                    status = HttpStatusCode.Unauthorized;
                }
                return (status, null);
            }
        }

        /// <summary>
        /// With no regex configured, the null-conditional yields null, which is not true, so every
        /// path is rejected.
        /// </summary>
        private bool PathMatchesAllowedClient2ClientRegexp(string value, string usernameHashBase64)
        {
            if (_config.CurrentValue.AllowClient2ClientPathRegex?.IsMatch(value) != true)
            {
                _logger.LogInformation($"Client2client request to path '{value}' for user '{usernameHashBase64}' doesn't match allowed regex '{_config.CurrentValue?.AllowClient2ClientPathRegex}'");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 404 when the mapping has no owner for the connection id, and 401 when the
        /// caller's hash is null or differs from the owner's hash. The lookup reports telemetry
        /// through the username-by-connection metric.
        /// </summary>
        private async Task<HttpStatusCode> ConnectionIdBelongsToSameUser(byte[] usernameHash, string connectionId)
        {
            byte[] ownerUsernameHash = await _conMappingUpdater.GetUsernameHashByConnectionIdAsync(connectionId, new SendGetMappingTelemetry(_metrics.GetUsernameByConnectionIdMetric)).ConfigureAwait(continueOnCapturedContext: false);

            // connection is unknown
            if (ownerUsernameHash == null)
            {
                return HttpStatusCode.NotFound;
            }
            // not same user
            if (usernameHash == null ||
                !usernameHash.SequenceConstTimeEqual(ownerUsernameHash))
            {
                _logger.LogInformation("Client2client request is from user '" + Base64Url.Encode(usernameHash) + "' to user '" + Base64Url.Encode(ownerUsernameHash) + "'");
                return HttpStatusCode.Unauthorized;
            }
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// A missing local port is treated as 80. Only the configured mTLS port or the secondary
        /// instance port pass the port check. The certificate is then checked through the cache
        /// with the backend validator, using the Fingerprint cache method. Each failure path sends
        /// a distinct invalid-request metric tag.
        /// </summary>
        private async Task<bool> IsValidMtlsClientCert(IOwinContext context)
        {
            int requestLocalPort = context.Request.LocalPort ?? 80;

            if (requestLocalPort != _config.CurrentValue.PortMtls && requestLocalPort != _instanceLocalPort)
            {
                _logger.LogInformation("Forwarding request on non MTLS port");
                _metrics.SendInvalidRequestMetric("nonMTLS");
                return false;
            }

            CertificateValidationResult r = await ClientCertificateCache.IsClientCertTrusted(context, _mtlsBackendCertValidator, ClientCertCacheMethod.Fingerprint).ConfigureAwait(continueOnCapturedContext: false);
            if (!r.IsValid)
            {
                _logger.LogInformation("Untrusted or missing client certificate on MTLS port (" + r.CName + ") due to " + r.ErrorMsg);
                _metrics.SendInvalidRequestMetric("InvalidClientCert");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only four upper-case escapes are decoded, and only when a "%" is present. For example,
        /// "/v4/f/abc/a%3Ab?x%3Dy" becomes "/v4/f/abc/a:b?x=y", while "%3a" or "%2F" are left
        /// unchanged.
        /// </summary>
        private static string DecodeSpecialChars(string urlString)
        {
            if (urlString != null && urlString.Contains("%"))
            {
                urlString = urlString.Replace("%3A", ":");
                urlString = urlString.Replace("%3B", ";");
                urlString = urlString.Replace("%3D", "=");
                urlString = urlString.Replace("%2C", ",");
            }

            return urlString;
        }

        /// <summary>
        /// CAUTION: use ceil() rounding and not floor() rounding. DS assumes >0 always
        /// </summary>
        /// <param name="elapsedTime">The elapsed time in ms</param>
        private static long GetElapsedMs(TimeSpan elapsedTime)
        {
            // Rounds up, so 0.2 ms gives 1 and 3.0 ms gives 3.
            return (long)Math.Ceiling(elapsedTime.TotalMilliseconds);
        }
    }
}
