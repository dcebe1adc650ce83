/*
 * Sends one request through a tunnel in up to five attempts, giving each attempt the time left of
 * the request's TTL minus ReduceTimeoutBy. Retrying stops on a response that comes from the client
 * or has a status below 500, on cancellation, or when less than the 200 ms round trip remains.
 * Without any response, a 504 is synthesized when there was no exception or a WebSocketException,
 * and a 500 otherwise. Subclasses supply only the source of request ids.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Text;

namespace Common.WebSocketTunnel
{
    public class RequestSender : IRequestSender
    {
        private const           Int32        NumberOfAttempts     = 5;
        /// <summary>
        /// Delays after attempts one to four, in order. There are four entries because no delay
        /// follows the fifth attempt.
        /// </summary>
        private static readonly TimeSpan[]   _delaysBetweenAttempts = Array.ConvertAll(new[] { 0,  256, 1024, 4096 }, ms => TimeSpan.FromMilliseconds(ms));

        /// <summary>
        /// The smallest budget worth starting an attempt with. It is also subtracted from the
        /// timeout sent in the Trouter-Timeout header.
        /// </summary>
        private readonly TimeSpan           _roundtripTime = TimeSpan.FromMilliseconds(200);
        private readonly ILogger            _logger;
        private readonly ITunnelRequestFactory _tunnelFactory;
        private readonly Func<int>          _requestIdGenerator;

        protected RequestSender(ILoggerFactory loggerFactory, Func<int> requestIdGenerator, ITunnelRequestFactory tunnelFactory)
        {
            _logger = loggerFactory.CreateLogger("RequestSender");
            _requestIdGenerator = requestIdGenerator;
            _tunnelFactory = tunnelFactory;
        }

        public async Task<TrouterResponseContext> SendDirectlyAsync(Uri targetUri, TrouterRequestContext request, RequestParameters reqParams, CancellationToken cancellationToken = default)
        {
            TimeSpan outgoingStartedAfter = request.RequestStopwatch.Elapsed;
            Boolean isReceivedFromNetwork = false;

            ITunnelRequest tunnelRequest = _tunnelFactory.CreateTunnelRequest();
            Exception caughtException = null;
            TrouterResponse response = null;
            TrouterRequest requestShallowCopy = request.MakeShallowCopy();
            requestShallowCopy.PathAndQuery = targetUri.PathAndQuery;
            requestShallowCopy.ReplaceHeaders(request.RequestHeaders);
            int requestId = -1;

            for (int attempt = 1; attempt <= NumberOfAttempts; attempt++)
            {
                // Each attempt takes a new id. The last id drawn goes into a synthesized error
                // response.
                requestId = _requestIdGenerator();
                caughtException = null;

                // For example, a 10 s TTL with 3 s elapsed and 1 s reduction gives a 6 s timeout
                // and a header of "5800". If only 150 ms remained, the loop would stop.
                TimeSpan timeout = request.RequestTtl - request.RequestStopwatch.Elapsed - reqParams.ReduceTimeoutBy;
                if (timeout < _roundtripTime)
                {
                    break;
                }

                _logger.LogInformation(request.LogPrefix() + "Tunneling (attempt {attempt}) {httpMethod} {targetUri} for request {requestId} with timeout {timeout}", attempt, request.HttpMethod, targetUri, requestId, timeout);

                tunnelRequest.Timeout = timeout;
                requestShallowCopy.RequestHeaders["Trouter-Timeout"] = ((Int32)timeout
                    .Subtract(_roundtripTime)
                    .TotalMilliseconds)
                    .ToString();
                
                try
                {
                    reqParams.BeforeSending(requestId);
                    response = await tunnelRequest.Send(requestId, targetUri, requestShallowCopy, cancellationToken).ConfigureAwait(false);
                    // Set on the first response and never cleared. Because response is also not
                    // reset between attempts, an earlier 5xx survives a later failing attempt and
                    // is the one returned.
                    isReceivedFromNetwork = true;
                    // A 5xx that did not come from the client falls through to the delay and
                    // another attempt.
                    if (response.IsFromClient || response.StatusCode < (Int32)HttpStatusCode.InternalServerError)
                    {
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation(request.LogPrefix() + "Cancelled attempt {attempt} to receive response via tunnel to {targetUri} for request {requestId} - timeout or success from different trouter node", attempt, targetUri, requestId);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(request.LogPrefix() + "Attempt {attempt} failed to send via tunnel to {targetUri} for request {requestId}. Ex: {exception}", attempt, targetUri, requestId, ex);
                    caughtException = ex;
                }
                finally
                {
                    // Runs once per attempt, including failed ones. The status is 0 while no
                    // response has been received.
                    reqParams.AfterSending(requestId, response?.StatusCode ?? 0, attempt);
                }

                if (attempt < NumberOfAttempts)
                {
                    try
                    {
                        // Cancellation during the wait ends the retries without another attempt.
                        await Task.Delay(_delaysBetweenAttempts[attempt - 1], cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }

            if (response == null)
            {
                if (caughtException != null)
                {
                    _logger.LogError(caughtException, request.LogPrefix() + "Failed to send via tunnel to {targetUri}.", targetUri);
                }

                // A WebSocketException or plain exhaustion (timeout, cancellation) counts as a
                // gateway timeout. Any other exception becomes a 500.
                HttpStatusCode errorCode = caughtException == null || caughtException is WebSocketException ? HttpStatusCode.GatewayTimeout : HttpStatusCode.InternalServerError;
                response = new TrouterResponse { RequestId = requestId, StatusCode = (Int32)errorCode };
                response.Headers.CopyIfContainedInSource(request.RequestHeaders, "trouter-request");
            }

            // Measured from the stopwatch reading taken on entry, so it covers all attempts and
            // delays.
            TimeSpan outGoingDuration = request.RequestStopwatch.Elapsed.Subtract(outgoingStartedAfter);
            
            return new TrouterResponseContext(response)
            {
                TargetInstanceUri = new InstanceUri(targetUri.Host, targetUri.Port.ToInvariantString()),
                DeliveryId        = request.DeliveryID,
                IsReceivedFromNetwork = isReceivedFromNetwork,
                OutgoingDuration = outGoingDuration,
                IsViaMessageStore = false
            };
        }
    }
}
