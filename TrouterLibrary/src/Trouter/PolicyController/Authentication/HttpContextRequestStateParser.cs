/*
 * Turns an OWIN request into the RequestState that SEAL validates, copying the method, URI, every
 * header value and the remote IP address. Parse checks the context and its request for null, then
 * ToSealRequest does the copying. An unparsable remote address does not fail the parse: it leaves
 * the client IP unset and logs a warning.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Logging;
using Request = Microsoft.Owin.IOwinRequest;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public class HttpContextRequestStateParser : IRequestStateParser<IOwinContext>
    {
        private readonly ILogger _logger;

        public HttpContextRequestStateParser(
            ILoggerFactory loggerFactory)
        {
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(HttpContextRequestStateParser));
        }

        public RequestState Parse(IOwinContext input)
        {
            Throws.IfNull(input, nameof(input));
            // The request is checked separately, so a context without a request fails here rather
            // than inside ToSealRequest.
            Throws.IfNull(input.Request, "input.Request");

            return ToSealRequest(input.Request);
        }

        private RequestState ToSealRequest(Request request)
        {
            var requestState = new RequestState
            {
                HttpMethod = request.Method,
                RequestUri = request.Uri,
            };

            foreach (var requestHeader in request.Headers)
            {
                // A header with several values produces one AddRequestHeader call per value; two
                // Accept values give two calls under the same key.
                foreach (var value in requestHeader.Value)
                {
                    requestState.AddRequestHeader(requestHeader.Key, value);
                }
            }

            // IPAddress.TryParse returns false for a null or malformed string, so ClientIPAddress
            // stays unset in that case.
            if (IPAddress.TryParse(request.RemoteIpAddress, out IPAddress? ipAddress))
            {
                requestState.ClientIPAddress = ipAddress;
            }
            else
            {
                _logger.LogWarning("Could not parse RemoteIpAddress");
            }

            return requestState;
        }
    }
}
