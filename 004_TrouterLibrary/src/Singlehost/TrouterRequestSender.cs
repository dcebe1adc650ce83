using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;
using Common.WebSocketTunnel;
using TrouterLibrary.Forwarder;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Singlehost
{
    /// <summary>
    ///  Pass a message to Trouter or Forwarder middleware.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class TrouterRequestSender : IRequestSender
    {
        private IForwarderRequestProcessor? _forwarderMiddleware;
        private readonly ITrouterConfiguration _config;

        public TrouterRequestSender(ITrouterConfiguration trouterConfiguration)
        {
            _config = trouterConfiguration;
        }

        /// <summary>
        /// Only the two response URLs are accepted; any other target throws, so this sender cannot
        /// deliver ordinary requests.
        /// </summary>
        public Task<TrouterResponseContext?> SendDirectlyAsync(Uri targetUri, TrouterRequestContext request, RequestParameters reqParams, CancellationToken cancellationToken)
        {
            // SetForwarderRequestProcessor must run before the first send, or every call throws
            // here.
            if (_forwarderMiddleware == null)
            {
                throw new Exception("TrouterRequestSender is not configured properly - ForwarderMiddleware is not set");
            }

            // The comparison is exact and case-sensitive on path plus query, so a trailing slash
            // or an added query string falls through to the ArgumentException.
            if (targetUri.PathAndQuery == "/v1/response"
                    || targetUri.PathAndQuery == "/v1/mstore_response")
            {
                TrouterResponse? response;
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

                // The response is handed to the forwarder, and the caller always gets null.
                _forwarderMiddleware.ProcessUnexpectedResponse(targetUri.PathAndQuery, response);
                return Task.FromResult<TrouterResponseContext?>(null);
            }

            throw new ArgumentException($"Unexpected URL in SendDirectlyAsync - '{targetUri}'");
        }

        public void SetForwarderRequestProcessor(IForwarderRequestProcessor forwarderMiddleware)
        {
            _forwarderMiddleware = forwarderMiddleware;
        }
    }
}
