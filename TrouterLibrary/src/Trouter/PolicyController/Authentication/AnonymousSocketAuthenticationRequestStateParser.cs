/*
 * Turns an anonymous socket authentication context into the RequestState that SEAL validates. The
 * URI and client IP come from the client metadata, and the headers come from the request body,
 * copied one value per key.
 */
using System.Collections.Generic;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public class AnonymousSocketAuthenticationRequestStateParser : IRequestStateParser<AnonymousSocketAuthenticationContext>
    {
        /// <summary>
        /// The method is always POST, whatever the underlying transport request was.
        /// </summary>
        private const string HttpMethod = "POST";

        public RequestState Parse(AnonymousSocketAuthenticationContext input)
        {
            Throws.IfNull(input, nameof(input));

            var requestState = new RequestState
            {
                HttpMethod = HttpMethod,
                RequestUri = input.TrouterClientMetadata.Uri,
            };

            // Throws if Headers is null; each header is added with its single value.
            foreach (KeyValuePair<string, string> kvp in input.AuthenticationRequest.Headers)
            {
                requestState.AddRequestHeader(kvp.Key, kvp.Value);
            }

            // The IP address is taken as-is with no parsing, unlike the OWIN parser.
            requestState.ClientIPAddress = input.TrouterClientMetadata.RemoteIpAddress;

            return requestState;
        }
    }
}
