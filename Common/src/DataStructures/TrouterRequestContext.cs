using Common.MessageStore;
using Common.Owin;
using Common.Util;
using Microsoft.CommonSchema.Services.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using Common.Pooling;

namespace Common.DataStructures
{
    public class TrouterRequestContext : TrouterRequest
    {
        // A TrouterRequestContext is a TrouterRequest along all computed delivery parameters.
        // For example: if the Trouter-Timeout header is set to 20 seconds, but we prefer to honor no more than 10 seconds, then setting RequestTtl to
        // 10 seconds and keeping Trouter-Timeout at 20 seconds would be one way to do it.
        // The message TTL will be calculated independently of the request TTL.  If ttl is Async.2h, then we'll do the async handoff immediately but we'll
        // only forward the message for 10 seconds, but we'll store the request for up to 2h so that we can forward it later.

        protected readonly ILogger _logger;

        public TimeSpan RequestTtl { get; set; }

        public TimeSpan TrySyncTtl { get; set; }

        public TimeSpan MessageTtl { get; set; }

        public enum DeliveryMode
        {
            // If no Trouter-Delivery-Mode header is set, this is the default delivery mode.  It will forward to the clients synchronously if they are
            // connected, but won't store the message if the clients won't accept it.  This default preserves compatibility with existing Trouter
            // partners.
            Legacy,

            // Forward to the clients synchronously if they're connected.  If any are connected and respond within TrySyncTtl time, then return that
            // response.  Otherwise persist the message and let MDD try to deliver it to any clients that reconnect within MessageTtl.
            TrySync,

            // Don't return a response until a client responds.  This ignores TrySyncTtl.
            Sync,
            
            // Don't forward the message synchronously.  Just persist it and return immediately.
            Async,

            // Like Sync, these wait for the clients' responses. The delivery-control header does not
            // name them, so only callers that set Mode themselves use them.
            Broadcast,

            Cast
        }

        public DeliveryMode Mode { get; private set; }

        public TimeSpan? IncomingTtl { get; set; }

        public TrouterResponseContext FinalResponse { get; set; }

        public Priority Priority { get; set; } = Priority.Normal;

		public string FlowTag { get; set; } = QueueConfiguration.DefaultQueueFlowTag;

        /// <summary>
        /// Time elapsed since trouter request was received till it is successfully queued or forwarded.
        /// </summary>
        public Stopwatch RequestStopwatch { get; set; } = Stopwatch.StartNew();

        public TimeSpan Overhead { get; set; }

        public TrouterRequestContext(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("TrouterRequestContext");
        }

        /// <summary>
        /// Determines request information from request headers.
        /// </summary>
        /// <returns>false if validation fails</returns>
        public bool DetectDeliveryParams(IOptionsMonitor<ICommonConfiguration> configuration)
        {
            string trouterTimeout = null;
            string trySyncTtlString = null;

            string trouterDeliveryControl = null;

            // An explicit Trouter-Timeout header wins over a ttl entry in the delivery-control
            // header.
            RequestHeaders.TryGetValue("Trouter-Timeout", out trouterTimeout);
            if (configuration.CurrentValue.MStoreEnabled)
            {
                // Delivery-control options are read only when MStore is enabled; otherwise mode,
                // priority and flow keep their defaults.
                RequestHeaders.TryGetValue("X-Trouter-Delivery-Control", out trouterDeliveryControl);
            }

            if (trouterDeliveryControl != null)
            {
                var deliveryControlParams = trouterDeliveryControl.Split(';');
                foreach (var v in deliveryControlParams)
                {
                    // Parameters are lower-cased before matching, so keys, modes and flow tag
                    // values are all case-insensitive and the flow tag is stored lower-case.
                    var param = v.Trim().ToLowerInvariant();
                    // Entries that are not exactly key=value or one of the mode words are ignored;
                    // when several modes are given the last wins.
                    var kvp = param.Split('=');
                    if (kvp.Length == 2)
                    {
                        var key = kvp[0].Trim();
                        var value = kvp[1].Trim();
                        if (key == "ttl" && trouterTimeout == null)
                        {
                            trouterTimeout = value;
                        }
                        else if (key == "try-sync-ttl")
                        {
                            trySyncTtlString = value;
                        }
                        else if (key == "prio")
                        {
                            // An unknown priority name fails the whole request.
                            if (!Enum.TryParse(value, true, out Priority priority))
                            {
                                return false;
                            }

                            Priority = priority;
                        }
                        else if (key == "flow")
                        {
                            if (string.IsNullOrEmpty(value))
                            {
                                return false;
                            }

                            FlowTag = value;
                        }
                    }
                    else if (param == "sync")
                    {
                        Mode = DeliveryMode.Sync;
                    }
                    else if (param == "async")
                    {
                        Mode = DeliveryMode.Async;
                    }
                    else if (param == "try-sync")
                    {
                        Mode = DeliveryMode.TrySync;
                    }
                }
            }

            // Timeout config values are read once each; a config change between reads may mix
            // values.
            IncomingTtl = TrouterDateTimeUtil.ParseAndNormalizeTtl(trouterTimeout);
            var maxMessageTtl = configuration.CurrentValue.MaxMessageTTL(FlowTag);
            RequestTtl = CalculateRequestTtl(configuration.CurrentValue.ForwardingTimeout, configuration.CurrentValue.HttpIdleConnectionTimeout, maxMessageTtl, IncomingTtl);

            MessageTtl = CalculateMessageTtl(maxMessageTtl, IncomingTtl);

            if (Mode == DeliveryMode.TrySync)
            {
                var incomingTrySyncTtl = TrouterDateTimeUtil.ParseAndNormalizeTtl(trySyncTtlString);
                // Try-sync ttl matters only in TrySync mode and is never longer than the request
                // ttl.
                TrySyncTtl = CalculateTrySyncTtl(incomingTrySyncTtl, RequestTtl);

                if (TrySyncTtl != incomingTrySyncTtl)
                {
                    _logger.LogInformation($"{LogPrefix()}Try-sync-ttl was changed from {incomingTrySyncTtl} to {TrySyncTtl}");
                }
            }
            else
            {
                // The other modes wait for the clients for as long as the request lasts.
                TrySyncTtl = RequestTtl;
            }

            return true;
        }

        private static TimeSpan CalculateTrySyncTtl(TimeSpan? incomingTrySyncTtl, TimeSpan requestTtl)
        {
            // A missing try-sync ttl falls back to the request ttl.
            return TrouterDateTimeUtil.Min(incomingTrySyncTtl ?? requestTtl, requestTtl);
        }

        /// <summary>
        /// Example: with a 30s idle timeout and a larger max message ttl, the upper bound is 28s,
        /// so a requested 60s becomes 28s.
        /// </summary>
        private static TimeSpan CalculateRequestTtl(TimeSpan defaultRequestTimeout, TimeSpan maxRequestTimeout, TimeSpan maxMessageTtl, TimeSpan? ttl)
        {
            // Either way we clamp the time between the defined minimum and (maximum less 2 seconds).
            // We have at least 2 seconds for overhead like delivering the message to the receivers so that they can respond to us.
            return TrouterDateTimeUtil.Clamp(
                ttl ?? defaultRequestTimeout,
                TrouterDateTimeUtil.MinimumTtl,
                TrouterDateTimeUtil.Min(maxMessageTtl, maxRequestTimeout.Subtract(TimeSpan.FromSeconds(2))));
        }

        /// <summary>
        /// A missing ttl means the maximum message ttl for the flow.
        /// </summary>
        private static TimeSpan CalculateMessageTtl(TimeSpan maxMessageTimeout, TimeSpan? ttl)
        {
            // Either way we clamp the time between the defined minimum and maximum.
            return TrouterDateTimeUtil.Clamp(
                ttl ?? maxMessageTimeout,
                TrouterDateTimeUtil.MinimumTtl,
                maxMessageTimeout);
        }

        public void CopyHeaders(IOwinContext context)
        {
            foreach (var kvp in context.Request.Headers)
            {
                // Multiple values of one header are joined with commas; Add throws if the key
                // already exists, so this runs once on a fresh header set.
                RequestHeaders.Add(kvp.Key, kvp.Value.Length == 1
                    ? kvp.Value[0]
                    : string.Join(",", kvp.Value));
            }
        }

        private async Task<Exception> CopyRequestBody(IOwinContext context)
        {
            // GET and HEAD bodies are never read, leaving RequestBody unset.
            if (context.Request.Method != "GET" && context.Request.Method != "HEAD" && context.Request.Body != null)
            {
                Exception e = null;
                using (var sos = new SlabOutputStream(default(CancellationToken)))
                {
                    try
                    {
                        // Read with no size limit here; the serialized body is limited only when
                        // read back.
                        await sos.WriteAsync(context.Request.Body, int.MaxValue, default(CancellationToken)).ConfigureAwait(false);
                        RequestBody = sos.CopyBytes();
                        return null;
                    }
                    catch (Exception ex)
                    {
                        e = ex;
                    }
                }

                // Failures are returned instead of thrown so the caller can turn them into a 500
                // response.
                return e;
            }

            return null;
        }

        public void CreateOrExtendCorrelationVector()
        {
            string correlationVector;
            if (RequestHeaders.TryGetValue("MS-CV", out string incoming))
            {
                // if incoming.Length > 125, the extend function below may not be able to parse it
                if (incoming.Length > 125 || CorrelationVector.Parse(incoming).Value != incoming)
                {
                    correlationVector = new CorrelationVector(CorrelationVectorVersion.V2).Value;
                    _logger.LogWarning("Incoming correlationVector is wrong " + incoming + ", created a new one " + correlationVector);
                }
                else
                {
                    correlationVector = CorrelationVector.Extend(incoming).Value;
                }
            }
            else
            {
                correlationVector = new CorrelationVector(CorrelationVectorVersion.V2).Value;
            }
            RequestHeaders["MS-CV"] = correlationVector;
        }

        public virtual string LogPrefix()
        {
            return $"connid={ConnectionId}; deliveryId={DeliveryID}; CV={RequestHeaders?.GetValueOrDefault("MS-CV", string.Empty)}; ";
        }

        public virtual void SetRequestHeaders(IOwinContext context)
        {
            CopyHeaders(context);
            // Runs after copying headers so an incoming MS-CV is seen and then replaced with the
            // extended value.
            CreateOrExtendCorrelationVector();
            // When running active-active partners will know which side they received the request in order to handle "node is down" scenarios correctly.
            RequestHeaders["Trouter-Forwarded-For"] = context.Request.RemoteIpAddress;
        }

        public bool TryValidateAndSetDeliveryParameters(IOptionsMonitor<ICommonConfiguration> configuration, string generatedBy)
        {
            if (!DetectDeliveryParams(configuration))
            {
                _logger.LogInformation(LogPrefix() + "Error while detecting delivery params for " + ShortUrl);
                // Request id 0 marks a response produced locally before any forwarding.
                SetFinalForwarderResponse(requestId: 0, statusCode: (int)HttpStatusCode.BadRequest, generatedBy);
                return false;
            }

            return true;
        }

        // Validates the flow tag present in the Trouter request if it is supported in our forwarder configuration.
        // Since the validation is based on the flow configuration present in the TrouterForwarder we need the
        // IForwarderConfiguration object to cross check it.
        public bool CheckFlowValid(IForwarderConfiguration configuration, string generatedBy)
        {
            if (FlowTag == null || !configuration.IsFlowTagSupported(FlowTag))
            {
                _logger.LogInformation(LogPrefix() + "Flow: " + (FlowTag ?? "null") + " is not supported in delivery params for" + ShortUrl);
                SetFinalForwarderResponse(requestId: 0, statusCode: (int)HttpStatusCode.BadRequest, generatedBy);
                return false;
            }

            return true;
        }

        public async Task<bool> GetRequestBody(IOwinContext context, string generatedBy)
        {
            Exception e = await CopyRequestBody(context).ConfigureAwait(false);
            if (e != null)
            {
                _logger.LogTrace(e, "{LogPrefix} Exception while reading the request stream", LogPrefix());
                SetFinalForwarderResponse(requestId: 0, statusCode: (int)HttpStatusCode.InternalServerError, generatedBy);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Processes Forwarder's response and updates the IOwinContext
        /// </summary>
        /// <param name="context"></param>
        /// <param name="generatedBy"></param>
        /// <returns></returns>
        public async Task ProcessResponse(IOwinContext context, string generatedBy)
        {
            var response = context.Response;
            var latency = RequestStopwatch.ElapsedMilliseconds;
            string isFromClient = "false";
            string responder = generatedBy;

            // Only network responses supply their own headers; locally made responses report the
            // given generatedBy and Client=false.
            if (FinalResponse.IsReceivedFromNetwork)
            {
                if (!FinalResponse.Headers.TryGetValue("Trouter-Responder", out responder))
                {
                    responder = "Unknown";
                }

                if (!FinalResponse.Headers.TryGetValue("Client", out isFromClient))
                {
                    isFromClient = "false";
                }

                foreach (var hdr in FinalResponse.Headers)
                {
                    try
                    {
                        // This header is not passed back to the caller.
                        if (hdr.Key != "trouter-request")
                        {
                            response.Headers[hdr.Key] = hdr.Value;
                        }
                    }
                    catch (Exception)
                    {
                        // On 'The specified value has invalid HTTP Headers' we should log.
                        response.Headers.Clear();
                        isFromClient = "false";
                        responder = generatedBy;
                        FinalResponse.StatusCode = (int)HttpStatusCode.BadGateway;
                        FinalResponse.ResponseBody = Encoding.UTF8.GetBytes($"502 Bad header in client response '{hdr.Key}' in request to '{PathAndQuery}'");
                        _logger.LogError(LogPrefix() + $"Bad header in client response '{hdr.Key}'");
                        break;
                    }
                }
            }

            FinalResponse.GeneratedBy = responder;
            response.StatusCode = FinalResponse.StatusCode;
            response.Headers["Client"] = isFromClient;
            response.Headers["Trouter-Responder"] = responder;
            response.Headers["Trouter-Latency"] = latency.ToString();

            // HEAD replies and empty bodies write only the status code.
            if (HttpMethod != "HEAD" && FinalResponse.ResponseBody != null)
            {
                await response.WriteAsync(FinalResponse.ResponseBody).ConfigureAwait(false);
            }
            else
            {
                await context.WriteAsyncStatusCode((HttpStatusCode)FinalResponse.StatusCode, false).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calculates forwarding overhead for the entire trouter operation besides latency from clients.
        /// </summary>
        public void CalculateOverhead()
        {
            int responseLatency = 0; // clients' latency
            if (FinalResponse != null && FinalResponse.Headers.TryGetValue("Trouter-Latency", out string latencyString))
            {
                // A missing or unparsable latency counts as zero, so all elapsed time is overhead.
                int.TryParse(latencyString, out responseLatency);
            }

            Overhead = RequestStopwatch.Elapsed.Subtract(TimeSpan.FromMilliseconds(responseLatency));
        }

        public void SetFinalForwarderResponse(int requestId, int statusCode, string generatedBy)
        {
            FinalResponse = new TrouterResponseContext(requestId, generatedBy, statusCode);
        }
    }
}
