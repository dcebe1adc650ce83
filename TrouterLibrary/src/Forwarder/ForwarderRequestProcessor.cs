/*
 * Accepts requests on the forwarder node and relays them to the trouter instances discovered for a
 * connection, falling back to a message store for non-Sync modes, while requests to /v1/response
 * and /v1/mstore_response carry late responses back to the forwarded request still waiting for
 * them. Each forwarded request gets a ForwarderContext whose ResponseChannel collects responses
 * from direct sends, the message-store path and the backchannel. ProcessResponseQueue reads that
 * channel until a client response arrives, the writer completes or FinishedToken is cancelled,
 * then picks the best response. The shared _responses map links request ids to the owning channel
 * for as long as a send is pending. Sending, the timeout timer and waiting run concurrently, and
 * cancelling FinishedToken stops them.
 */
namespace TrouterLibrary.Forwarder
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;
    using Common;
    using Common.Config;
    using Common.DataStructures;
    using Common.Logging;
    using Common.MessageStore;
    using Common.Model;
    using Common.Owin;
    using Common.RoutingTable;
    using Common.Tasks;
    using Common.Util;
    using Common.WebSocketTunnel;
    using Microsoft.Extensions.Options;
    using PeriodicTrouterInstanceChecks;
    using Microsoft.Skype.Identity.CertificateValidation;
    using Microsoft.Extensions.Logging;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;
    using Microsoft.R9.Extensions.Metering;
    using Microsoft.R9.Extensions.Text;
    using TrouterLibrary.Interfaces;

    public class ForwarderRequestProcessor : IForwarderRequestProcessor
    {
        /// <summary>
        /// Written to the Trouter-Responder header and used as GeneratedBy for every response this
        /// class builds itself, so callers and metrics can tell forwarder-made replies from trouter
        /// or client replies.
        /// </summary>
        public const string ForwarderResponder = "Forwarder";

        /// <summary>
        /// Tracing source for the spans opened below: one per forwarded request, one per send to a
        /// trouter ("ForwardToTrouter") and one per message-store write.
        /// </summary>
        public static readonly ActivitySource ForwarderRequestProcessorActivitySource =
            new("ForwarderRequestProcessorActivitySource");

        private const string UndefinedMetricDimension = "n/a"; // used in case value is not defined

        /// <summary>
        /// Shared across all concurrent requests: maps an outgoing request id to the
        /// ResponseChannel of the request that sent it. Entries are added just before a send
        /// (BeforeSending callback or SendViaMessageStore) and removed when it ends, so
        /// ProcessUnexpectedResponse can route a backchannel response only while its send is still
        /// pending.
        /// </summary>
        private readonly ResponseMap _responses = new();
        private readonly ILogger _logger;
        private readonly ICertificateValidator _certValidator;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IOptionsMonitor<IForwarderConfiguration> _config;
        private readonly IForwarderMetrics _metrics;
        private readonly IForwarderPerfCounters _perfCounters;
        private readonly BigDataClient _bigDataClient;
        private readonly Counters _counters;
        /// <summary>
        /// _selfHost and _selfPort are written as SourceAddress and Port into every trouter-request
        /// header this node sends.
        /// </summary>
        private readonly string _selfHost;
        private readonly int _selfPort;
        private readonly IMappingGetter _mappingGetter;
        private readonly IRequestIdGenerator _requestIdGenerator;
        private readonly IRequestSender _requestSender;
        /// <summary>
        /// Gate for the /v1/response and /v1/mstore_response paths; a false result ends the call
        /// with 401 before the body is read.
        /// </summary>
        private readonly Func<IOwinContext, Task<bool>> _backchannelCertValidator;
        private readonly IAsyncLoggingContext _asyncLoggingContext;
        private readonly IMessageStore _messageStore;
        private readonly ForwarderResponseMetric _forwarderResponseMetric;
        private readonly IDiscoveredTrouterSet<InstanceUri> _discoveredTrouterSet;
        private readonly ITrouterInstancesChecker _trouterInstancesChecker;

        public ForwarderRequestProcessor(
            ILoggerFactory loggerFactory,
            IOptionsMonitor<IForwarderConfiguration> configuration,
            IForwarderMetrics metrics,
            IForwarderPerfCounters perfCounters,
            IMeter meter,
            BigDataClient bigDataClient,
            Counters counters,
            IMappingGetter mappingGetter,
            IMessageStore messageStore,
            IRequestIdGenerator requestIdGenerator,
            IRequestSender requestSender,
            IEnvironmentInfo environmentInfo,
            ICertificateValidator certificateValidator,
            Func<IOwinContext, Task<bool>> backchannelCertValidator,
            IAsyncLoggingContext asyncLoggingContext,
            IDiscoveredTrouterSet<InstanceUri> discoveredTrouterSet,
            ITrouterInstancesChecker trouterInstancesChecker)
        {
            this._logger = loggerFactory.CreateLogger("ForwarderMiddleware");
            this._loggerFactory = loggerFactory;
            this._certValidator = certificateValidator;
            this._config = configuration;
            this._metrics = metrics;
            this._perfCounters = perfCounters;
            this._mappingGetter = Throws.IfNull(mappingGetter);
            this._requestIdGenerator = requestIdGenerator;
            this._requestSender = requestSender;
            this._backchannelCertValidator = Throws.IfNull(backchannelCertValidator);
            this._asyncLoggingContext = asyncLoggingContext;
            this._messageStore = messageStore;
            this._bigDataClient = bigDataClient;
            this._counters = counters;
            this._forwarderResponseMetric = Metric.CreateForwarderResponse(meter);
            this._discoveredTrouterSet = discoveredTrouterSet;
            this._trouterInstancesChecker = trouterInstancesChecker;
            // The self address is fixed once at construction from the current configuration, so a
            // later change to AddressNodesByIpAddress does not affect it, unlike other settings
            // that are read through CurrentValue on each use. When the flag is true the node is
            // addressed by IP and PortMtls, otherwise by DeploymentName and the public Mtls
            // endpoint port.
            this._selfHost = this._config.CurrentValue.AddressNodesByIpAddress
                ? environmentInfo.IPAddress.ToString()
                : this._config.CurrentValue.DeploymentName;
            this._selfPort = this._config.CurrentValue.AddressNodesByIpAddress
                ? this._config.CurrentValue.PortMtls
                : environmentInfo.PublicPort(InstanceEndpoint.Mtls);
            this._logger.LogInformation(
                $"Will use {this._selfHost}:{this._selfPort} as address of this forwarder node");
        }

        /// <summary>
        /// Returns true when the caller may continue. On an invalid certificate it has already
        /// written a 401 with Connection close and stored a final forwarder response on fwdCtx, so
        /// the caller must stop and only record statistics.
        /// </summary>
        private async Task<bool> ValidateMtlsCert(IOwinContext context, ForwarderContext fwdCtx)
        {
            // untrusted certificates will be rejected by the TLS layer, therefore we don't need to
            // process that failure mode here, but we still have to check clients are passing a
            // cert even if it is untrusted
            if (this._config.CurrentValue.BypassForwardRequestMtlsCertValidator)
            {
                // The fixed CName makes bypassed requests visible in the client-name metric
                // dimension and in logs.
                fwdCtx.IsAuthenticated = true;
                fwdCtx.ClientCName = "mtlsBypassForTrouterLib";
                return true;
            }

            // The validator is passed as the callback ClientCertificateCache invokes; IsValid
            // false covers both a rejected and an absent certificate, as the log message below
            // reports.
            var certResult = await ClientCertificateCache.IsClientCertTrusted(context,
                async (cert) => await this._certValidator.ValidateAsync(cert), ClientCertCacheMethod.CacheMiss)
                .ConfigureAwait(false);
            if (!certResult.IsValid)
            {
                this._perfCounters.IncomingBad();
                
                fwdCtx.IsAuthenticated = false;
                fwdCtx.ClientCName = certResult.CName;
                // The 401 is recorded on fwdCtx with a fresh request id so
                // StatsForFinishedRequest, called by ProcessForwardingRequestAsync with
                // fwdCtx.FinalResponse, reports this outcome.
                fwdCtx.SetFinalForwarderResponse(this._requestIdGenerator.GenerateId().Id, 401, ForwarderResponder);
                
                this._logger.LogInformation(
                    $"{fwdCtx.LogPrefix()}Untrusted or missing client certificate on MTLS port ({certResult.CName}, {certResult.Thumbprint}) due to {certResult.ErrorMsg}");
                context.Response.Headers["Client"] = "false";
                context.Response.Headers["Trouter-Responder"] = ForwarderResponder;
                context.Response.SetConnectionCloseHeader();
                await context.WriteAsyncStatusCode(System.Net.HttpStatusCode.Unauthorized).ConfigureAwait(false);
                return false;
            }

            fwdCtx.IsAuthenticated = true;
            fwdCtx.ClientCName = certResult.CName;

            return true;
        }

        private static Uri CreateUri(string scheme, string target, string targetPort, string pathAndQuery)
            => new($"{scheme}://{target}:{targetPort}{pathAndQuery}");

        /// <summary>
        /// Accepts exactly "v3" or "v4"; "v5", "V4", "v" or "v40" are rejected.
        /// </summary>
        static bool IsSupportedApiVersion(string version)
            => version.Length == 2 && version[0] == 'v' && (version[1] is '3' or '4');
        
        /// <summary>
        /// Returns true when this processor handled the request (error replies included) and false
        /// to leave it to the rest of the pipeline. For "/v4/f/conn1/messages" the split gives "",
        /// "v4", "f", "conn1", "messages", so segment 3 is the connection id; "/v4/f/" leaves
        /// segment 3 empty and falls through.
        /// </summary>
        public async Task<bool> Process(IOwinContext context)
        {
            var reqPath = context.Request.Path.Value;
            
            var pathSegments = reqPath.Split('/');
            //new URLs trouter API version/f/conn id/rest of url
            if (pathSegments.Length > 3 && pathSegments[2] == "f" && !String.IsNullOrEmpty(pathSegments[3]))
            {
                // A well-formed forwarding path with any other version, such as "/v2/f/conn1", is
                // answered 410 Gone and still counts as handled.
                if (!IsSupportedApiVersion(pathSegments[1]))
                {
                    context.Response.Headers["Client"] = "false";
                    context.Response.Headers["Trouter-Responder"] = ForwarderResponder;

                    await context.WriteAsyncStatusCode(System.Net.HttpStatusCode.Gone).ConfigureAwait(false);
                    return true;
                }
                
                await this.ProcessForwardingRequestAsync(pathSegments[3], context)
                    .ConfigureAwait(false);
                return true;
            }
            else if (reqPath is "/v1/response" or "/v1/mstore_response")
            {
                // Backchannel callers are checked with the separate validator, not
                // ValidateMtlsCert, and the request body is not read when the check fails.
                if (!await this._backchannelCertValidator(context).ConfigureAwait(false))
                {
                    this._logger.LogInformation($"Untrusted or missing client certificate when calling {context.Request.Path}");
                    context.Response.StatusCode = 401;
                    return true;
                }

                TrouterResponse response;
                try
                {
                    // A body that cannot be deserialized yields 400 and nothing is routed.
                    response = TrouterResponse.Deserialize(context.Request.Body);
                }
                catch (Exception e)
                {
                    this._logger.LogError(e, "Error deserializing incoming response on {Path}", reqPath);
                    context.Response.StatusCode = 400;
                    return true;
                }

                // The on-time flag returned here is not used; this branch sets no explicit status
                // code.
                this.ProcessUnexpectedResponse(reqPath, response);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Header copying and setting the correlation vector happen before validation so that the
        /// failure logs and the 400 reply below already carry the caller's correlation vector.
        /// Delivery parameters are validated before the flow check, and either failure ends the
        /// request.
        /// </summary>
        private async Task<bool> TryValidateAndSetRequestHeaders(IOwinContext context, ForwarderContext fwdCtx)
        {
            fwdCtx.SetRequestHeaders(context);
            this._asyncLoggingContext.Get().SetCorrelationVector(fwdCtx.CV);
            if (!fwdCtx.TryValidateAndSetDeliveryParameters(this._config, ForwarderResponder)
                || !fwdCtx.CheckFlowValid(this._config.CurrentValue, ForwarderResponder))
            {
                this._perfCounters.IncomingBad();

                // Only a fresh request id is put on FinalResponse here; the caller then records
                // FinalResponse through StatsForFinishedRequest.
                fwdCtx.FinalResponse.RequestId = this._requestIdGenerator.GenerateId().Id;
                context.Response.Headers["Client"] = "false";
                context.Response.Headers["Trouter-Responder"] = ForwarderResponder;
                await context.WriteAsyncStatusCode(System.Net.HttpStatusCode.BadRequest).ConfigureAwait(false);
                return false;
            }

            return true;
        }

        private async Task<bool> TryGetRequestBody(IOwinContext context, ForwarderContext fwdCtx)
        {
            // A failed body read is answered 500 rather than 400, with the same Client and
            // Trouter-Responder headers as the other rejections.
            if (!await fwdCtx.GetRequestBody(context, ForwarderResponder).ConfigureAwait(false))
            {
                this._perfCounters.IncomingBad();
                
                fwdCtx.FinalResponse.RequestId = this._requestIdGenerator.GenerateId().Id;
                context.Response.Headers["Client"] = "false";
                context.Response.Headers["Trouter-Responder"] = ForwarderResponder;
                await context.WriteAsyncStatusCode(System.Net.HttpStatusCode.InternalServerError)
                    .ConfigureAwait(false);
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Runs one forwarded request end to end: build the context, reject early if certificate,
        /// headers or body fail, then start the timer, the sends and the response wait concurrently
        /// and reply according to the delivery mode. In Async and timed-out try-sync cases the HTTP
        /// reply is written while sending and waiting continue in the background.
        /// </summary>
        private async Task ProcessForwardingRequestAsync(string connectionId, IOwinContext context)
        {
            LoggingContext lc = this._asyncLoggingContext.Get().SetConnectionId(connectionId);
            Activity forwardingActivity = ForwarderRequestProcessorActivitySource.StartActivity(nameof(this.ProcessForwardingRequestAsync));
            try
            {
                // A new Guid becomes the DeliveryID that every trouter-request header carries and
                // that ProcessResponseQueue uses to discard responses meant for another delivery.
                var fwdCtx = new ForwarderContext(this._loggerFactory, Guid.NewGuid().ToString(), connectionId)
                {
                    HttpScheme = context.Request.Scheme,
                    HttpMethod = context.Request.Method,
                    PathAndQuery = DecodeSpecialChars(context.Request.Path.Add(context.Request.QueryString)),
                };
                lc.SetDeliveryId(fwdCtx.DeliveryID);

                // get request received time from context if it exists -- fallback to traditional time measurement
                var requestStopWatch = context.Get<Stopwatch>("__RequestReceivedStopWatch__");
                // Without the pipeline's stopwatch the context keeps its own, so TotalDuration
                // then starts at context creation.
                if (requestStopWatch != null)
                {
                    fwdCtx.RequestStopwatch = requestStopWatch;
                }

                // Stored as the message's ReceivedTime if the request goes to the message store.
                fwdCtx.RequestStarted = DateTime.UtcNow;

                // Balanced by IncomingEnded in StatsForFinishedRequest, which runs on the
                // early-reject branch below or when WaitForResponsesAsync finishes.
                this._perfCounters.IncomingStarted();
                this._counters.IncomingStarted();

                // Checks run in this order and stop at the first failure; each one has already
                // written its own error reply, so here only logging and statistics remain.
                if (!await this.ValidateMtlsCert(context, fwdCtx).ConfigureAwait(false)
                    || !await this.TryValidateAndSetRequestHeaders(context, fwdCtx).ConfigureAwait(false)
                    || !await this.TryGetRequestBody(context, fwdCtx).ConfigureAwait(false))
                {
                    var msg =
                        $"invalid request, shortUrl {fwdCtx.ShortUrl}";
                    this._logger.LogInformation($"{fwdCtx.LogPrefix()}{msg}");
                    this.StatsForFinishedRequest(fwdCtx, fwdCtx.FinalResponse);
                    forwardingActivity?.SetStatus(ActivityStatusCode.Error);
                    return;
                }

                this._logger.LogInformation(
                    $@"{fwdCtx.LogPrefix()}request is received. ShortURL=`{fwdCtx.ShortUrl}`, Mode={fwdCtx.Mode}, IncomingTTL={fwdCtx.IncomingTtl}, RequestTTL={fwdCtx.RequestTtl}, MessageTTL={fwdCtx.MessageTtl}, Priority={fwdCtx.Priority}, FlowTag=`{fwdCtx.FlowTag}`");
                
                // The header lets receivers and ProcessResponseQueue tie responses to this
                // DeliveryID; SendViaMessageStore and StoreRequestToMessageStore later replace it
                // with richer versions.
                fwdCtx.RequestHeaders["trouter-request"] = new TrouterRequestHeader
                {
                    DeliveryId = fwdCtx.DeliveryID,
                    SourceAddress = this._selfHost,
                    Port = this._selfPort
                }.ToJsonString();

                // The timer cancels FinishedToken after RequestTtl; it and SendRequestAsync are
                // not awaited, and the wait task is started before the mode decides whether the
                // caller waits for it.
                this.StartTimeoutTimerAsync(fwdCtx.LogPrefix(), fwdCtx.RequestTtl, fwdCtx.FinishedToken)
                    .ContinueAsynchronously(this._logger, nameof(this.ProcessForwardingRequestAsync), 300);
                this.SendRequestAsync(fwdCtx).ContinueAsynchronously(this._logger, nameof(this.ProcessForwardingRequestAsync), 302);
                var waitForResponsesTask = this.WaitForResponsesAsync(fwdCtx);

                TrouterResponseContext response;
                // Async requests are answered 202 at once with a fresh request id; the wait task
                // keeps running and records statistics when it ends.
                if (fwdCtx.Mode == TrouterRequestContext.DeliveryMode.Async)
                {
                    this._logger.LogInformation($"{fwdCtx.LogPrefix()}request is async. Will prepare 202 response");
                    var requestId = this._requestIdGenerator.GenerateId();
                    response = new TrouterResponseContext(requestId.Id, ForwarderResponder, 202);
                }
                else if (fwdCtx.Mode == TrouterRequestContext.DeliveryMode.Broadcast
                         || fwdCtx.Mode == TrouterRequestContext.DeliveryMode.Cast
                         || (fwdCtx.Mode == TrouterRequestContext.DeliveryMode.Sync &&
                             fwdCtx.TrySyncTtl == fwdCtx.RequestTtl))
                {
                    this._logger.LogDebug($"{fwdCtx.LogPrefix()}Request is not async");
                    response = await waitForResponsesTask.ConfigureAwait(false);
                    fwdCtx.FinishedToken.Cancel();
                }
                else
                {
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Request is try-sync with TrySyncTtl={fwdCtx.TrySyncTtl}");
                    // Waits at most TrySyncTtl. On timeout the caller gets 202 while FinishedToken
                    // stays uncancelled, so sends, message-store fallback and the timer carry on
                    // up to RequestTtl.
                    var getResponseResult =
                        await waitForResponsesTask.WithTimeoutNoThrow(fwdCtx.TrySyncTtl).ConfigureAwait(false);
                    if (getResponseResult == TimeoutableAsyncCallResult.TimedOut)
                    {
                        this._logger.LogInformation(
                            $"{fwdCtx.LogPrefix()}Try-sync didn't finish synchronously. Will prepare 202 response");
                        var requestId = this._requestIdGenerator.GenerateId();
                        response = new TrouterResponseContext(requestId.Id, ForwarderResponder, 202);
                    }
                    else
                    {
                        this._logger.LogDebug($"{fwdCtx.LogPrefix()}Try-sync finished synchronously");
                        // The task has already completed here, so this only fetches its result.
                        response = await waitForResponsesTask.ConfigureAwait(false);
                        fwdCtx.FinishedToken.Cancel();
                    }
                }

                // Replaces any earlier FinalResponse with the chosen one before ProcessResponse
                // writes it to the caller.
                fwdCtx.FinalResponse = response;

                await fwdCtx.ProcessResponse(context, ForwarderResponder).ConfigureAwait(false);

                // Non-success codes produced by trouter nodes or the forwarder mark the span as
                // failed; a client's own error codes do not.
                if (fwdCtx.FinalResponse.GeneratedBy != "Client" && !StatusCodeUtils.IsSuccessStatusCode(fwdCtx.FinalResponse.StatusCode))
                {
                    forwardingActivity?.SetStatus(ActivityStatusCode.Error);
                }
                this._logger.LogInformation(
                    $"{fwdCtx.LogPrefix()}Sent response to caller: {fwdCtx.FinalResponse.StatusCode} by {fwdCtx.FinalResponse.GeneratedBy}");
            }
            finally
            {
                forwardingActivity?.Dispose();
            }
        }

        /// <summary>
        /// Records the end of a request: total time from RequestStopwatch, overhead, one metric
        /// with null dimensions replaced by "n/a", a big-data event and perf counters. Overhead is
        /// counted only for responses received from the network; any other response counts as a bad
        /// incoming request.
        /// </summary>
        public void StatsForFinishedRequest(
            ForwarderContext fwdCtx,
            TrouterResponseContext responseContext)
        {
            fwdCtx.TotalDuration = fwdCtx.RequestStopwatch.ElapsedMilliseconds;
            fwdCtx.CalculateOverhead();

            this._forwarderResponseMetric.Record(
                fwdCtx.TotalDuration,
                responseContext.StatusCode.ToInvariantString(),
                fwdCtx.ClientCName ?? UndefinedMetricDimension,
                responseContext.GeneratedBy ?? UndefinedMetricDimension,
                responseContext.IsFromClient.ToString().ToLowerInvariant(),
                responseContext.Headers.GetValueOrDefault("Client-Version", UndefinedMetricDimension),
                fwdCtx.Mode.ToInvariantString(),
                fwdCtx.FlowTag ?? UndefinedMetricDimension,
                responseContext.IsViaMessageStore.ToString(),
                fwdCtx.GetRequestType() ?? UndefinedMetricDimension,
                fwdCtx.AtLeastOneTrouterIsHealthy.ToString());

            this._bigDataClient.SendForwarderActionEvent(fwdCtx, responseContext);

            if (responseContext.IsReceivedFromNetwork)
            {
                this._perfCounters.Overhead(fwdCtx.Overhead);
            }
            else
            {
                this._perfCounters.IncomingBad();
            }

            this._perfCounters.IncomingEnded(fwdCtx.TotalDuration);
            this._counters.IncomingEnded();
        }

        /// <summary>
        /// Routes a response arriving on the backchannel to the request that is still waiting for
        /// it. The path picks the kind: "/v1/response" is Normal and any other path MessageStore.
        /// Returns true only when the response was written into a live channel; an unknown request
        /// id or a completed channel counts as TooLate.
        /// </summary>
        public bool ProcessUnexpectedResponse(string path, TrouterResponse response)
        {
            var responseIsOnTime = false;
            var unexpectedKind = path == "/v1/response" ? UnexpectedResponseType.Normal : UnexpectedResponseType.MessageStore;
            try
            {
                this._logger.LogInformation(
                    $"{response.LogPrefix()}Received unexpected {unexpectedKind} response for request {response.RequestId}");
                if (this._responses.TryGetValue(response.RequestId, out var channel))
                {
                    var responseContext = new TrouterResponseContext(response)
                    {
                        IsReceivedFromNetwork = true, IsViaMessageStore = unexpectedKind == UnexpectedResponseType.MessageStore
                    };
                    // TryWrite returns false once the channel's writer has been completed by
                    // SendRequestAsync or by ProcessResponseQueue after a client response.
                    responseIsOnTime = channel.Writer.TryWrite(responseContext);
                }

                this._logger.LogInformation(
                    $"{response.LogPrefix()}processed unexpected response with {(responseIsOnTime ? "OnTime" : "TooLate")}");
            }
            catch (Exception e)
            {
                // Errors here are logged and counted, and the response is reported as TooLate.
                this._logger.LogError($"Unable process unexpected {unexpectedKind} response with {e}");
                this._metrics.SendUnexpectedError($"Process{unexpectedKind}Response");
            }

            this._metrics.SendUnexpectedResponseMetric(
                responseIsOnTime ? "OnTime" : "TooLate",
                unexpectedKind.ToInvariantString());

            return responseIsOnTime;
        }

        /// <summary>
        /// Produces the final response and then cancels FinishedToken, which stops the timer,
        /// pending sends linked to it and a message-store wait. Statistics are recorded here, so
        /// each forwarded request past validation is counted once when waiting ends, whatever reply
        /// the caller already got.
        /// </summary>
        private async Task<TrouterResponseContext> WaitForResponsesAsync(ForwarderContext fwdCtx)
        {
            var finalResponse = await this.ProcessResponseQueue(fwdCtx).ConfigureAwait(false);
            fwdCtx.FinishedToken.Cancel();

            this._logger.LogInformation(
                $"{fwdCtx.LogPrefix()}finished processing with code {finalResponse.StatusCode} generated by {finalResponse.GeneratedBy}");

            this.StatsForFinishedRequest(fwdCtx, finalResponse);
            this._metrics.SendDiscoveredTrouters(fwdCtx.DiscoveredTrouters,
                finalResponse.IsFromClient ? 0 : finalResponse.StatusCode, finalResponse.GeneratedBy);
            return finalResponse;
        }

        /// <summary>
        /// Reads responses until FinishedToken is cancelled, the writer completes, a read fails or
        /// a client response arrives. Responses with a different DeliveryID are skipped; others
        /// compete by status code through BestResultSelector, and a client response wins outright.
        /// With no usable response the forwarder builds one itself.
        /// </summary>
        private async Task<TrouterResponseContext> ProcessResponseQueue(ForwarderContext fwdCtx)
        {
            var resultSelector = new BestResultSelector<TrouterResponseContext>();

            try
            {
                var responseReader = fwdCtx.ResponseChannel.Reader;
                while (!fwdCtx.FinishedToken.IsCancellationRequested)
                {
                    // NonThrowingAwaitAsync turns cancellation and failures into a status on the
                    // result instead of an exception, so the checks below decide how the loop
                    // ends.
                    var response = await responseReader.ReadAsync(fwdCtx.FinishedToken.Token).AsTask()
                        .NonThrowingAwaitAsync().ConfigureAwait(false);
                    if (response.Status == CancellableAsyncCallResult.Cancelled ||
                        response.Exception is ChannelClosedException)
                    {
                        break;
                    }
                    
                    if (response.Status == CancellableAsyncCallResult.Exception)
                    {
                        this._logger.LogError(
                            $"{fwdCtx.LogPrefix()}Error while waiting for responses for request - {response.Exception}");
                        this._metrics.SendUnexpectedError("WaitingForResponses");
                        break;
                    }

                    var trouterResp = response.Result;

                    var respGenerator = trouterResp is { IsReceivedFromNetwork: true }
                        ? (trouterResp.IsFromClient ? "client" : "trouter node")
                        : "forwarder";

                    // Once any responding target is healthy the flag stays true for the rest of
                    // the request and becomes a metric dimension.
                    var targetTrouterStatus = this._trouterInstancesChecker.GetInstanceStatus(trouterResp.TargetInstanceUri);
                    fwdCtx.AtLeastOneTrouterIsHealthy |= targetTrouterStatus == InstanceStatus.Healthy;
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Received response generated by {respGenerator}, status code {trouterResp.StatusCode}");
                    if (trouterResp.Headers.ContainsKey("trouter-request"))
                    {
                        var deliveryId = TrouterRequestHeader
                            .Parse(trouterResp.Headers["trouter-request"])?.DeliveryId;
                        // Only a parsed, non-null DeliveryID that differs causes a skip; a header
                        // that does not parse is accepted.
                        if (deliveryId != null && fwdCtx.DeliveryID != deliveryId)
                        {
                            this._logger.LogError(
                                $"{fwdCtx.LogPrefix()}DeliveryID '{deliveryId}' doesn't match in response for request {trouterResp.RequestId} generated by {respGenerator}, status code {trouterResp.StatusCode}");
                            continue;
                        }
                    }
                    else
                    {
                        this._logger.LogWarning(
                            $"{fwdCtx.LogPrefix()}Missing trouter-request header in response for request {trouterResp.RequestId} generated by {respGenerator}, status code {trouterResp.StatusCode}");
                    }

                    // Completing the writer makes later TryWrite calls fail, so responses arriving
                    // after the client's are reported as TooLate.
                    if (trouterResp.IsFromClient)
                    {
                        resultSelector.BestResult = trouterResp;
                        fwdCtx.ResponseChannel.Writer.TryComplete();
                        break;
                    }

                    resultSelector.SetIfBetter(trouterResp, trouterResp.StatusCode);
                }
            }
            catch (Exception ex)
            {
                this._logger.LogError(
                    $"{fwdCtx.LogPrefix()}Error while waiting for responses for request - {ex}");
                this._metrics.SendUnexpectedError("WaitingForResponses");
            }

            if (resultSelector.BestResult == null)
            {
                // With no responses: 0 discovered instances and a finished lookup give 404, 0
                // instances and no finished lookup give 500, and any discovered instance that
                // never answered gives 504.
                var resultCode = fwdCtx.DiscoveredTrouters switch
                {
                    0 => fwdCtx.GetMappingSucceeded ? 404 : 500,
                    _ => 504
                };

                this._logger.LogInformation(
                    fwdCtx.LogPrefix() + "There were no responses - will generate by forwarder with result code {resultCode}",
                    resultCode);

                resultSelector.BestResult = new TrouterResponseContext(this._requestIdGenerator.GenerateId().Id,
                    ForwarderResponder, resultCode);
            }

            return resultSelector.BestResult;
        }

        /// <summary>
        /// Turns a failed or finished store attempt into a forwarder response: Stored 202,
        /// NotSupported 404, RestrictedQueue 429 and any other status 500.
        /// </summary>
        private TrouterResponseContext GenerateForwarderResponseByMessageStoreResult(
            ForwarderContext fwdCtx,
            Status storeStatus,
            int requestId)
        {
            switch (storeStatus)
            {
                case Status.Stored:
                    return new TrouterResponseContext(requestId, ForwarderResponder, 202);
                case Status.NotSupported:
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Message store for request {requestId} failed with status {storeStatus}");
                    return new TrouterResponseContext(requestId, ForwarderResponder, 404);
                case Status.RestrictedQueue:
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Message store for request {requestId} failed with status {storeStatus}");
                    return new TrouterResponseContext(requestId, ForwarderResponder, 429);
                default:
                    this._logger.LogWarning(
                        $"{fwdCtx.LogPrefix()}Message store for request {requestId} failed with status {storeStatus}");
                    return new TrouterResponseContext(requestId, ForwarderResponder, 500);
            }
        }

        /// <summary>
        /// Tries direct delivery first and falls back to the message store only when that attempt
        /// counts as failed and the mode is not Sync. Completing the writer at the end lets
        /// ProcessResponseQueue stop once it has read the buffered responses.
        /// </summary>
        private async Task SendRequestAsync(ForwarderContext fwdCtx)
        {
            if (! await SendViaTrouters(fwdCtx).ConfigureAwait(false))
            {
                if (fwdCtx.Mode != TrouterRequestContext.DeliveryMode.Sync)
                {
                    await SendViaMessageStore(fwdCtx).ConfigureAwait(false);
                }
            }
            fwdCtx.ResponseChannel.Writer.TryComplete();
        }

        /// <summary>
        /// Returns a value indicating if we tried to send the request successfully via the trouter network.
        /// If this value is false - this does not mean that we couldn't send the request to trouter, but rather that we had an issue sending it,
        /// and therefore warrant a retry via the fallback – the message store
        /// </summary>
        private async Task<bool> SendViaTrouters(ForwarderContext fwdCtx)
        {
            // Linked to FinishedToken, and also cancelled by the discovery deadline below or by
            // ForwardDirectlyAsync when a client answers.
            using var forwardingCts = CancellationTokenSource.CreateLinkedTokenSource(fwdCtx.FinishedToken.Token);
            if (UseMessageStore(fwdCtx))
            {
                // Leaves MessageStoreTimeReserve for the fallback: RequestTtl 10 s with a 3 s
                // reserve gives 7 s for discovery and sends, while a reserve larger than
                // RequestTtl skips trouters entirely.
                var discoveryTimeout = fwdCtx.RequestTtl - this._config.CurrentValue.MessageStoreTimeReserve;
                if (discoveryTimeout < TimeSpan.Zero)
                {
                    // not enough time left to try discover trouters
                    return false;
                }
                forwardingCts.CancelAfter(discoveryTimeout);
            }
            var statusCode = await this.DiscoverTroutersAndSendRequest(fwdCtx, forwardingCts).ConfigureAwait(false);
            // 404, 504 and 500 count as failed delivery; any other code, including 4xx codes such
            // as 429, counts as delivered and prevents the fallback.
            return statusCode is not (404 or 504 or 500);
        }

        /// <summary>
        /// Looks up where the connection is registered, sends to each distinct instance
        /// concurrently and returns the best status code. Discovery results are stored on fwdCtx
        /// for the response that ProcessResponseQueue builds when nothing answers.
        /// </summary>
        private async Task<int> DiscoverTroutersAndSendRequest(
            ForwarderContext fwdCtx,
            CancellationTokenSource forwardingCts)
        {
            var allMappingsFinished = await this._mappingGetter.GetMappingAsync(fwdCtx.ConnectionId, forwardingCts.Token);

            var atLeastOneFinished = allMappingsFinished.Any(a => a.AllResultsFinished);
            // The OR keeps a true value set by an earlier lookup for the same request.
            fwdCtx.GetMappingSucceeded |= atLeastOneFinished;

            // A null instance list counts as empty, and Distinct removes the same (deployment,
            // trouter id) pair reported by several lookups.
            var instances =
                allMappingsFinished.SelectMany(a => a.RegisteredDeploymentInfos ?? Array.Empty<(string, string)>())
                    .Distinct()
                    .ToList();
            if (this._config.CurrentValue.ShuffleDiscoveredTrouters)
            {
                // Sorting by fresh Guids gives a random order on each request.
                instances = instances.OrderBy(_ => Guid.NewGuid()).ToList();
            }
            
            fwdCtx.DiscoveredTrouters = instances.Count;
            fwdCtx.StoreDiscoveryParameters(allMappingsFinished);

            this._logger.LogInformation(
                $"{fwdCtx.LogPrefix()}Returned from discovery -- discoveredCount = {instances.Count} after fetching for {fwdCtx.GetMappingStopwatch.ElapsedMilliseconds} ms. Finished in time - {atLeastOneFinished}");

            if (instances.Count == 0)
            {
                this._logger.LogError($"{fwdCtx.LogPrefix()}Don't have instances to send request");
                // 404 when at least one lookup finished without instances, 500 when none finished;
                // both lead SendViaTrouters to report failure.
                return atLeastOneFinished ? 404 : 500;
            }

            return SelectBestStatusCode(await instances.Select(async instance => await this.SendRequestToDiscoveredTrouter(fwdCtx, instance.Deployment, instance.TrouterId, forwardingCts)).WhenAllSuppressExceptions().ConfigureAwait(false));
        }
        
        
        /// <summary>
        /// Starts from 404, so an empty list yields 404; each task's code then competes through
        /// BestResultSelector.
        /// </summary>
        private static int SelectBestStatusCode(List<Task<int>> forwardingTasks)
        {
            var resultSelector = new BestResultSelector<int>
            {
                BestResult = 404 // If all attempts end by exception, return 404
            };
            
            foreach (var forwardingResult in forwardingTasks)
            {
                var code = forwardingResult.Result;
                resultSelector.SetIfBetter(code, code);
            }

            return resultSelector.BestResult;
        }

        /// <summary>
        /// Fallback delivery through the message store. The request id is registered in _responses
        /// before storing so a /v1/mstore_response callback can reach this request's channel. After
        /// a successful store it waits until RequestTtl passes or FinishedToken is cancelled to
        /// keep that registration alive; otherwise it writes a forwarder response right away.
        /// </summary>
        private async Task SendViaMessageStore(ForwarderContext fwdCtx)
        {
            fwdCtx.WasMessageStoreUsed = true;
            fwdCtx.RequestHeaders["trouter-request"] = new TrouterRequestHeader
            {
                DeliveryId = fwdCtx.DeliveryID,
                SourceAddress = this._selfHost,
                Port = this._selfPort,
                IsMstoreUsed = true,
                FlowTag = fwdCtx.FlowTag
            }.ToJsonString();

            var requestId = this._requestIdGenerator.GenerateId();
            this._responses.TryAdd(requestId.Id, fwdCtx.ResponseChannel);
            try
            {
                var storeStatus = await this.StoreRequestToMessageStore(requestId.Id, fwdCtx).ConfigureAwait(false);

                if (storeStatus == Status.Stored)
                {
                    this._logger.LogInformation($"{fwdCtx.LogPrefix()}Waiting result for request {requestId.Id} stored in MStore");
                    // Returning ends SendRequestAsync, which completes the writer, so this delay
                    // is what keeps ProcessResponseQueue reading during the store wait.
                    await fwdCtx.RequestTtl.DelayDontThrow(fwdCtx.FinishedToken.Token).ConfigureAwait(false);
                    return;
                }

                var responseContext = this.GenerateForwarderResponseByMessageStoreResult(fwdCtx, storeStatus, requestId.Id);
                // Copying the trouter-request header gives the response the matching DeliveryID,
                // so ProcessResponseQueue accepts it instead of logging a missing header.
                responseContext.Headers.CopyIfContainedInSource(fwdCtx.RequestHeaders,
                    "trouter-request");
                fwdCtx.ResponseChannel.Writer.TryWrite(responseContext);
            }
            finally
            {
                this._responses.TryRemove(requestId.Id, out _);
            }
        }

        /// <summary>
        /// Addressing depends on AddressNodesByIpAddress: when true the trouter id is the host and
        /// TargetPortMtls the port; otherwise the host is "{deployment}.{CNameDomain}" and the
        /// trouter id is used as the port. Each target is also added to the discovered set before
        /// sending.
        /// </summary>
        private async Task<int> SendRequestToDiscoveredTrouter(ForwarderContext fwdCtx, string deployment, string trouterId,
            CancellationTokenSource forwardingCts)
        {
            var targetHost = this._config.CurrentValue.AddressNodesByIpAddress
                ? trouterId
                : $"{deployment}.{this._config.CurrentValue.CNameDomain}";
            var targetPort = this._config.CurrentValue.AddressNodesByIpAddress
                ? this._config.CurrentValue.TargetPortMtls.ToString()
                : trouterId;
            
            this._discoveredTrouterSet.Add(new InstanceUri(targetHost, targetPort));
            var targetUri = CreateUri(fwdCtx.HttpScheme, targetHost, targetPort, fwdCtx.PathAndQuery);
            var forwardingResult = await this.ForwardDirectlyAsync(targetUri, fwdCtx, forwardingCts).ConfigureAwait(false);
            return forwardingResult.StatusCode;
        }

        /// <summary>
        /// DelayDontThrow returns true only when the full timeout passed; a cancelled wait returns
        /// false and the timer ends quietly.
        /// </summary>
        private async Task StartTimeoutTimerAsync(string logPrefix, TimeSpan timeout, CancellationTokenSource finishedToken)
        {
            this._logger.LogDebug("{LogPrefix}- start timer for {Timeout}", logPrefix, timeout);
            
            if (await timeout.DelayDontThrow(finishedToken.Token).ConfigureAwait(false))
            {
                this._logger.LogInformation(logPrefix + "- timeout timer fired");
                // Cancelling ends the response wait and every send linked to this token.
                finishedToken.Cancel();
            }
        }

        /// <summary>
        /// True only for non-Sync modes with the message store enabled; it decides the discovery
        /// deadline and the timeout reduction on direct sends.
        /// </summary>
        private bool UseMessageStore(ForwarderContext fwdCtx) => fwdCtx.Mode != TrouterRequestContext.DeliveryMode.Sync && this._config.CurrentValue.MStoreEnabled;

        /// <summary>
        /// Decodes only the uppercase escapes %3A, %3B, %3D and %2C; for example
        /// "/v4/f/a%3Ab?x%3D1" becomes "/v4/f/a:b?x=1", while "%3a" and other escapes are left
        /// unchanged.
        /// </summary>
        private static string DecodeSpecialChars(string urlString)
        {
            if (urlString?.Contains("%") == true)
            {
                urlString = urlString.Replace("%3A", ":");
                urlString = urlString.Replace("%3B", ";");
                urlString = urlString.Replace("%3D", "=");
                urlString = urlString.Replace("%2C", ",");
            }

            return urlString;
        }

        /// <summary>
        /// Sends to one trouter and pushes the result into the request's channel. The request
        /// sender reports each attempt's request id through the callbacks, so _responses holds it
        /// only while that attempt is pending. When the message store may be used, the send timeout
        /// is reduced by the reserve so the fallback still has time.
        /// </summary>
        private async Task<TrouterResponseContext> ForwardDirectlyAsync(Uri targetUri, ForwarderContext fwdCtx,
            CancellationTokenSource forwardingCts)
        {
            this._perfCounters.OutgoingStarted(targetUri.Host, targetUri.Port, fwdCtx.RequestSizeBytes);

            Activity forwardingActivity = ForwarderRequestProcessorActivitySource.StartActivity("ForwardToTrouter", ActivityKind.Producer);
            try
            {
                var requestParams = new RequestParameters
                {
                    BeforeSending = (requestId) =>
                    {
                        this._responses.TryAdd(requestId, fwdCtx.ResponseChannel);
                    },
                    AfterSending = (requestId, status, attemptNum) =>
                    {
                        this._responses.TryRemove(requestId, out _);
                        this._metrics.SendWebsocketTunnelRequestMetric(status, attemptNum);
                    },
                    ReduceTimeoutBy = UseMessageStore(fwdCtx) ? _config.CurrentValue.MessageStoreTimeReserve : TimeSpan.Zero
                };
                var response = await this._requestSender
                    .SendDirectlyAsync(targetUri, fwdCtx, requestParams, forwardingCts.Token).ConfigureAwait(false);

                this._perfCounters.OutgoingEnded(targetUri.Host, targetUri.Port, response.OutgoingDuration, response.ResponseSizeBytes);

                if (response.IsFromClient)
                {
                    // A client answer cancels forwardingCts, which stops discovery and the other
                    // sends sharing that token.
                    this._logger.LogDebug("{LogPrefix} Response {response.RequestId} is from client - cancelling discovery",
                        fwdCtx.LogPrefix(), response.RequestId);
                    forwardingCts.Cancel();
                }
                else if (!response.IsReceivedFromNetwork)
                {
                    forwardingActivity?.SetStatus(ActivityStatusCode.Error);
                    // Responses the sender produced without a network reply are labelled as
                    // forwarder-generated and mark the span as failed.
                    response.GeneratedBy = ForwarderResponder;
                }

                // The write can fail if the channel is already completed, but the status code is
                // still returned for SelectBestStatusCode.
                fwdCtx.ResponseChannel.Writer.TryWrite(response);
                return response;
            }
            finally
            {
                forwardingActivity?.Dispose();
            }
        }

        /// <summary>
        /// Stores the serialized request with an expiry measured from now: MessageTtl 60 s with 2 s
        /// elapsed gives an expiry and time quota of 58 s. Any exception from the store becomes
        /// Status.Failed, and every outcome is recorded in the store metric.
        /// </summary>
        private async Task<Status> StoreRequestToMessageStore(int requestId, ForwarderContext fwdCtx)
        {
            Activity storeRequestToMessageStoreActivity = ForwarderRequestProcessorActivitySource.StartActivity(nameof(this.StoreRequestToMessageStore), ActivityKind.Producer);
            try
            {
                var timeLeft = fwdCtx.MessageTtl - fwdCtx.RequestStopwatch.Elapsed;
                var storeMessage = new Message
                {
                    Control = new MessageControl
                    {
                        ExpirationTime = DateTime.UtcNow.Add(timeLeft),
                        Priority = fwdCtx.Priority,
                        Id = requestId,
                        State = MessageState.Scheduled,
                        FlowTag = fwdCtx.FlowTag,
                    },
                    Context = new MessageContext
                    {
                        DeploymentName = this._config.CurrentValue.DeploymentName,
                        ClientCName = fwdCtx.ClientCName,
                        ReceivedTime = fwdCtx.RequestStarted,
                        ShortUrl = fwdCtx.ShortUrl,
                        CorrelationIDs = new Dictionary<string, string>(),
                    },
                    Payload = fwdCtx.Serialize(requestId),
                };

                PopulateCorrelationIDsFromHeaders(fwdCtx.RequestHeaders, storeMessage.Context);

                var operationCtx = new OperationContext
                {
                    OperationTimeQuota = timeLeft
                };

                var sw = Stopwatch.StartNew();
                Status storeStatus;
                try
                {
                    storeStatus = await this._messageStore.StoreMessageAsync(
                                          fwdCtx.ConnectionId, storeMessage,
                                          operationCtx,
                                          this._config.CurrentValue.MessageStoreTimeReserve)
                                      .ConfigureAwait(false);
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Stored request {requestId} in message store with result {storeStatus}");

                    // Rebuilds the header with the SequenceNumber that storeMessage.Control holds
                    // after the store call, so later responses carry it.
                    fwdCtx.RequestHeaders["trouter-request"] = new TrouterRequestHeader
                    {
                        DeliveryId = fwdCtx.DeliveryID,
                        SourceAddress = this._selfHost,
                        Port = this._selfPort,
                        IsMstoreUsed = true,
                        FlowTag = fwdCtx.FlowTag,
                        SequenceNumber= storeMessage.Control.SequenceNumber
                    }.ToJsonString();
                }
                catch (Exception e)
                {
                    storeStatus = Status.Failed;
                    this._logger.LogInformation(
                        $"{fwdCtx.LogPrefix()}Failed to store request {requestId} in message store - {e}");
                }

                this._metrics.SendMessageStoreStoreMetric(sw.ElapsedMilliseconds, fwdCtx.FlowTag, storeStatus.ToInvariantString());
                if (storeStatus != Status.Stored)
                {
                    storeRequestToMessageStoreActivity?.SetStatus(ActivityStatusCode.Error);
                }
                
                return storeStatus;
            }
            finally
            {
                storeRequestToMessageStoreActivity?.Dispose();
            }
        }

        /// <summary>
        /// Copies only the correlation headers that are present on the request; missing ones are
        /// skipped, and keys come from CommonConstants.CorrelationHeaders.
        /// </summary>
        private static void PopulateCorrelationIDsFromHeaders(IDictionary<string, string> headers, MessageContext context)
        {
            foreach (var correlationHeader in CommonConstants.CorrelationHeaders)
            {
                var found = headers.TryGetValue(correlationHeader.Key, out var value);
                if (found)
                    context.CorrelationIDs[correlationHeader.Key] = value;
            }
        }
    }
}
