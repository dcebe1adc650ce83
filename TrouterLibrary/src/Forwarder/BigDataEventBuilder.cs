/*
 * Builds telemetry event property bags for two cases: a finished forwarded request together with
 * its response, and a request stopped by the large-request check. Both go through CreateEvent,
 * which names the event and sets the properties every record carries: deployment name, optional
 * role id, caller user agent, and the chain and message ids when present. Each builder then adds
 * its own properties. Numbers and timings are written as strings and booleans in lowercase.
 */
using System.Collections.Generic;
using Common.DataStructures;
using Common.MessageStore;
using Microsoft.Applications.Events;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;

namespace TrouterLibrary.Forwarder
{
    public sealed class BigDataEventBuilder
    {
        private readonly ILogger _logger;

        private readonly string _deploymentName;
        private readonly string _currentRoleInstanceId;

        /// <summary>
        /// Names given to the two kinds of record built here.
        /// </summary>
        public const string EventNameResponse = "edf_trouter_forwarder_response";
        public const string EventNameLargeRequestProtector = "edf_trouter_forwarder_large_request_protector";

        public BigDataEventBuilder(ILoggerFactory loggerFactory, string deploymentName, string currentRoleInstanceId)
        {
            _logger = loggerFactory.CreateLogger("BigDataEventBuilder");
            _deploymentName = deploymentName;
            _currentRoleInstanceId = currentRoleInstanceId;
        }

        public EventProperties BuildResponseRecord(ForwarderContext context, TrouterResponseContext response)
        {
            return BuildResponseRecord(context, response, EventNameResponse);
        }

        /// <summary>
        /// Headers missing from the request are passed on as null; CreateEvent then leaves out the
        /// chain and message ids but still calls SetProperty for the user agent with null.
        /// </summary>
        private EventProperties BuildResponseRecord(ForwarderContext context, TrouterResponseContext response, string eventName)
        {
            EventProperties evt = CreateEvent(eventName,
                context.RequestHeaders.TryGetValue("User-Agent", out string userAgent)
                    ? userAgent
                    : null,
                context.RequestHeaders.TryGetValue("X-Microsoft-Skype-Chain-ID", out string chainId)
                    ? chainId
                    : null,
                context.RequestHeaders.TryGetValue("X-Microsoft-Skype-Message-ID", out string messageId)
                    ? messageId
                    : null);

            evt.SetProperty("shortUrl", context.ShortUrl);
            evt.SetProperty("httpMethod", context.HttpMethod);
            evt.SetProperty("apiVersion", context.ApiVersion);
            evt.SetProperty("isAuthenticated", context.IsAuthenticated.ToString().ToLowerInvariant());
            evt.SetProperty("callerCName", context.ClientCName);
            evt.SetProperty("requestTimestamp", context.RequestStarted.ToString("o"));
            evt.SetProperty("requestSize", context.RequestSizeBytes.ToString());
            evt.SetProperty("responseLatencyTotalMs", context.TotalDuration.ToString());
            // The int cast truncates to whole milliseconds, e.g. 12.9 ms becomes "12".
            evt.SetProperty("forwarderOverheadMs", ((int)context.Overhead.TotalMilliseconds).ToString());
            evt.SetProperty("resultCode", response.StatusCode.ToString());
            evt.SetProperty("generatedBy", response.GeneratedBy);
            evt.SetProperty("responseLatencyOutgoingMs", ((int)response.OutgoingDuration.TotalMilliseconds).ToString());
            evt.SetProperty("responseSize", response.ResponseSizeBytes.ToString());
            evt.SetProperty("connectionId", context.ConnectionId);
            evt.SetProperty("requestId", response.RequestId.ToString());
            evt.SetProperty("mode", context.Mode.ToInvariantString());
            evt.SetProperty("priority", context.Priority.ToInvariantString());
            // IncomingTtl is nullable; when it is null the cast gives a null long?, whose ToString
            // is an empty string, so the property is set to "" rather than left out.
            evt.SetProperty("ttlMs", ((long?)context.IncomingTtl?.TotalMilliseconds).ToString());
            // "F0" rounds to whole milliseconds instead of truncating, e.g. 1500.6 gives "1501".
            evt.SetProperty("trouterTimeoutMs", context.RequestTtl.TotalMilliseconds.ToString("F0"));
            evt.SetProperty("messageTtlMs", context.MessageTtl.TotalMilliseconds.ToString("F0"));
            evt.SetProperty("trySyncTtlMs", context.TrySyncTtl.TotalMilliseconds.ToString("F0"));
            evt.SetProperty("wasMessageStoreUsed", context.WasMessageStoreUsed.ToString().ToLowerInvariant());
            evt.SetProperty("endpointId", context.EndpointId);
            // TotalDuration minus the request TTL in milliseconds; a negative result means the
            // request finished inside its TTL, e.g. 800 with a 1000 ms TTL gives "-200".
            evt.SetProperty("responseLatencyVsRequestTTLMs", (context.TotalDuration - context.RequestTtl.TotalMilliseconds).ToString("F0"));

            // The response's MS-CV wins. The request's value is used only when the response has
            // none, and if neither has one the property is not set.
            if (response.Headers.ContainsKey("MS-CV"))
            {
                evt.SetProperty("MS_CV", response.Headers["MS-CV"]);
            }
            else if (context.RequestHeaders.TryGetValue("MS-CV", out var cv))
            {
                evt.SetProperty("MS_CV", cv);
            }

            // Every response header whose name starts with "Trouter-" (ordinal, case-sensitive
            // match) is copied with dashes turned into underscores, e.g. "Trouter-A-B" becomes
            // "Trouter_A_B".
            foreach (KeyValuePair<string, string> kvp in response.Headers)
            {
                if (kvp.Key.StartsWith("Trouter-", System.StringComparison.Ordinal))
                {
                    // A failure to add one header is logged with its name and value and then
                    // skipped, so the remaining headers and properties are still set.
                    try
                    {
                        string headerName = kvp.Key.Replace('-', '_');
                        evt.SetProperty(headerName, kvp.Value);
                    }
                    catch (System.Exception e)
                    {
                        _logger.LogError("Unable add header '{key}' to Aria event. Header value: '{value}', error: {message}", kvp.Key, kvp.Value, e.Message);
                    }
                }
            }

            // These four properties are always set, to null when the response lacks the header,
            // and they read response headers, not request headers.
            evt.SetProperty("Client", response.Headers.ContainsKey("Client")
                ? response.Headers["Client"]
                : null);
            evt.SetProperty("clientVersion", response.Headers.ContainsKey("Client-Version")
                ? response.Headers["Client-Version"]
                : null);
            evt.SetProperty("application", response.Headers.ContainsKey("X-Trouter-ClientApplication")
                ? response.Headers["X-Trouter-ClientApplication"]
                : null);
            evt.SetProperty("trouterLibraryVersion", response.Headers.ContainsKey("X-Trouter-LibVersion")
                ? response.Headers["X-Trouter-LibVersion"]
                : null);
            return evt;
        }

        /// <summary>
        /// Reads the same three identifying headers as the response record, but from the header
        /// dictionary the caller passes in, then adds only the reason and the URL.
        /// </summary>
        public EventProperties BuildLargeRequestProtectorRecord(string reason, string url, IHeaderDictionary headers)
        {
            string userAgent = headers.ContainsKey("User-Agent")
                ? headers["User-Agent"]
                : null;
            string chainId = headers.ContainsKey("X-Microsoft-Skype-Chain-ID")
                ? headers["X-Microsoft-Skype-Chain-ID"]
                : null;
            string messageId = headers.ContainsKey("X-Microsoft-Skype-Message-ID")
                ? headers["X-Microsoft-Skype-Message-ID"]
                : null;

            EventProperties evt = CreateEvent(EventNameLargeRequestProtector, userAgent, chainId, messageId);

            evt.SetProperty("reason", reason);
            evt.SetProperty("url", url);

            return evt;
        }

        private EventProperties CreateEvent(string eventName, string userAgent, string chainId, string messageId)
        {
            var evt = new EventProperties
            {
                Name = eventName,
            };
            evt.SetProperty("azureDeployName", _deploymentName);
            // The role id is left out when null or empty, whereas the deployment name is always
            // set.
            if (!string.IsNullOrEmpty(_currentRoleInstanceId))
            {
                evt.SetProperty("roleId", _currentRoleInstanceId);
            }

            evt.SetProperty("callerUserAgent", userAgent);

            if (chainId != null)
            {
                evt.SetProperty("X_Microsoft_Skype_Chain_ID", chainId);
            }

            if (messageId != null)
            {
                evt.SetProperty("X_Microsoft_Skype_Message_ID", messageId);
            }

            return evt;
        }
    }
}
