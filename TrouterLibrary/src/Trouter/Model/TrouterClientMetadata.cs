using Microsoft.Owin;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using Common.Owin;

namespace TrouterLibrary.Trouter.Model
{
    [ExcludeFromCodeCoverage]
    public record TrouterClientMetadata(
        Uri Uri,
        IPAddress RemoteIpAddress,
        string UserAgent,
        string ClientCorrelationId,
        string ClientConnectionAttempts,
        string EndpointId,
        TrouterClientHeader TrouterClientHeader);
    

    public class TrouterClientMetadataParser : ITrouterClientMetadataParser
    {
        private const string USER_AGENT = "User-Agent";
        
        /// <summary>
        /// Throws when request is null; a missing remote address or query string gives null or
        /// default fields instead.
        /// </summary>
        public TrouterClientMetadata Parse(IOwinRequest request)
        {
            Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(request, nameof(request));
            var queryParams = ParseQueryParams(request);
            return new TrouterClientMetadata(
                request.GetUri(),
                TryGetIPAddress(request),
                queryParams.userAgent,
                queryParams.cor_id,
                queryParams.con_num,
                queryParams.epid,
                queryParams.clientTcHeader);
        }

        private static IPAddress TryGetIPAddress(IOwinRequest request)
        {
            if (IPAddress.TryParse(request.RemoteIpAddress, out var convertedAddress))
            {
                return convertedAddress;
            }

            return null;
        }

        private static (string userAgent, string cor_id, string con_num, string epid, TrouterClientHeader clientTcHeader) ParseQueryParams(IOwinRequest request)
        {
            // Without a query string every field, including the user agent, comes back null, even
            // though the user agent is read from headers.
            if (!request.QueryString.HasValue)
            {
                return default;
            }

            var queryStringCollection = System.Web.HttpUtility.ParseQueryString(request.QueryString.Value);

            // User-Agent takes precedence, with Trouter-User-Agent used only when User-Agent is
            // absent.
            var userAgent = GetUserAgent(request) ?? string.Empty;
            var corId = GetRequestParam(queryStringCollection, "cor_id");
            var conNum = GetRequestParam(queryStringCollection, "con_num");
            var epid = GetRequestParam(queryStringCollection, "epid");
            // The short key is read before the long one.
            var tcHeaderString = queryStringCollection.Get("tc") ?? GetRequestParam(queryStringCollection, "trouter-client");
            // When both keys are missing the value is an empty string, so FromJsonString decides
            // how empty input parses.
            var clientTcHeader = TrouterClientHeader.FromJsonString(tcHeaderString);

            return (userAgent, corId, conNum, epid, clientTcHeader);
        }

        private static string GetUserAgent(IOwinRequest request)
        {
            if (!request.Headers.TryGetValue(USER_AGENT, out var userAgentHeader))
            {
                return GetTrouterUserAgent(request);
            }
            return userAgentHeader?.FirstOrDefault();
        }

        private static string GetTrouterUserAgent(IOwinRequest request)
        {
            if (!request.Headers.TryGetValue("Trouter-User-Agent", out var ua))
            {
                return string.Empty;
            }
            return ua?.FirstOrDefault();
        }

        /// <summary>
        /// Absent parameters become an empty string, never null.
        /// </summary>
        private static string GetRequestParam(System.Collections.Specialized.NameValueCollection queryStringCollection, string parameterName)
        {
            return queryStringCollection.Get(parameterName) ?? string.Empty;
        }
    }
}
