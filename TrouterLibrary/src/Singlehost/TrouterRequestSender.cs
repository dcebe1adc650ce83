/*
 * Delivers requests in process by calling processors directly instead of sending them over the
 * network. Response bodies posted to the two response paths are deserialized and passed to the
 * forwarder request processor. User activity requests are run against the user activity processor
 * and answered with a status code. Both processors are supplied after construction through the
 * setters, and the forwarder processor must be set before any send, even a user activity one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.WebSocketTunnel;
using Microsoft.CommonSchema.Services.Logging;
using Newtonsoft.Json;
using TrouterLibrary.Forwarder;
using TrouterLibrary.Forwarder.UserActivity;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Singlehost
{
    /// <summary>
    ///  Pass a message to Trouter or Forwarder middleware.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class TrouterRequestSender : IRequestSender
    {
        /// <summary>
        /// Null until the matching setter runs; SendDirectlyAsync throws while the forwarder
        /// processor is unset.
        /// </summary>
        private IForwarderRequestProcessor? _forwarderRequestProcessor;
        private IUserActivityProcessor? _userActivityProcessor;
        private readonly ITrouterConfiguration _config;

        public TrouterRequestSender(ITrouterConfiguration trouterConfiguration)
        {
            _config = trouterConfiguration;
        }

        /// <summary>
        /// The two response URLs go to the forwarder's request processor and the two user
        /// activity URLs to its user activity processor; any other target throws, so this sender
        /// cannot deliver ordinary requests.
        /// </summary>
        public Task<TrouterResponseContext?> SendDirectlyAsync(Uri targetUri, TrouterRequestContext request, RequestParameters reqParams, CancellationToken cancellationToken)
        {
            if (_forwarderRequestProcessor == null)
            {
                throw new Exception("TrouterRequestSender is not configured properly - ForwarderMiddleware is not set");
            }

            // Compared against PathAndQuery, so a query string on these URLs makes them miss this
            // branch and end in the ArgumentException below.
            if (targetUri.PathAndQuery == "/v1/response"
                    || targetUri.PathAndQuery == "/v1/mstore_response")
            {
                TrouterResponse? response;
                // Any failure to deserialize the body yields a null result instead of an
                // exception, and the processor is never told.
                try
                {
                    using (var stream = new MemoryStream(request.RequestBody))
                    {
                        response = TrouterResponse.Deserialize(stream);
                    }
                }
                catch
                {
                    return Task.FromResult<TrouterResponseContext?>(null);
                }

                // Even on success the caller receives null; the deserialized response goes only to
                // the processor.
                _forwarderRequestProcessor.ProcessUnexpectedResponse(targetUri.PathAndQuery, response);
                return Task.FromResult<TrouterResponseContext?>(null);
            }

            // Matched on AbsolutePath, unlike the response paths, so a query string does not stop
            // these.
            if (targetUri.AbsolutePath is "/useractivity/activity" or "/useractivity/disconnection")
            {
                return ProcessUserActivityAsync(targetUri.AbsolutePath, request);
            }

            throw new ArgumentException($"Unexpected URL in SendDirectlyAsync - '{targetUri}'");
        }

        /// <summary>
        /// Answers as the forwarder's /useractivity routes do: 503 without a processor, 400 without
        /// a product context or with an invalid body, else 200 once the processor took it.
        /// </summary>
        private async Task<TrouterResponseContext?> ProcessUserActivityAsync(string path, TrouterRequestContext request)
        {
            var stopwatch = Stopwatch.StartNew();
            int statusCode;
            if (_userActivityProcessor == null)
            {
                // Reached when no user activity processor was set, which is allowed because its
                // setter accepts null.
                statusCode = 503;
            }
            else if (!request.RequestHeaders.TryGetValue("MS-IC3-Product", out string? productContext))
            {
                statusCode = 400;
            }
            else
            {
                // Extends the request's MS-CV; GetValueOrDefault gives null when the header is
                // missing.
                CorrelationVector cv = CorrelationVector.Extend(request.RequestHeaders.GetValueOrDefault("MS-CV"));
                // Argument and JSON errors, whether from deserializing the body or from the
                // processor, map to 400; any other exception propagates out of the returned task.
                try
                {
                    if (path == "/useractivity/activity")
                    {
                        await _userActivityProcessor.ProcessUserActivity(JsonConvert.DeserializeObject<UserActivityUpdate>(request.RequestBodyAsString), productContext, cv).ConfigureAwait(false);
                    }
                    else
                    {
                        await _userActivityProcessor.ProcessDisconnectionHint(JsonConvert.DeserializeObject<UserActivityDisconnection>(request.RequestBodyAsString), productContext, cv).ConfigureAwait(false);
                    }
                    statusCode = 200;
                }
                catch (Exception ex) when (ex is ArgumentException or JsonException)
                {
                    statusCode = 400;
                }
            }

            // Request id 0 and the forwarder's responder name, marked as received from the
            // network, with the time spent here as the outgoing duration.
            return new TrouterResponseContext(0, ForwarderRequestProcessor.ForwarderResponder, statusCode)
            {
                IsReceivedFromNetwork = true,
                OutgoingDuration = stopwatch.Elapsed,
            };
        }

        public void SetForwarderRequestProcessor(IForwarderRequestProcessor forwarderRequestProcessor)
        {
            _forwarderRequestProcessor = forwarderRequestProcessor;
        }

        public void SetUserActivityProcessor(IUserActivityProcessor? userActivityProcessor)
        {
            _userActivityProcessor = userActivityProcessor;
        }
    }
}
