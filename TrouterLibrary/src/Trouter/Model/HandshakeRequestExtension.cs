using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.R9.Extensions.Diagnostics;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Trouter.Model
{
    public static class HandshakeRequestExtension
    {
        /// <summary>
        /// Prefers the tenant from an already established client identity, and falls back to
        /// reading the "tid" claim from the raw token only when none is present.
        /// </summary>
        public static string UnverifiedTenantId(this SocketIO.Sockets.IHandshakeRequest request)
        {
            if (request.ClientIdentity != null)
            {
                return request.ClientIdentity.TenantId?.ToString();
            }

            // This is the WRONG way of getting the tenant ID. Trouter should be performing token validation
            // and getting the tenant ID from the token itself. In this case Trouter is accepting Seal/S2S which
            // implies it already performed token validation. Because of this we are taking the risky approach
            // of  parsing the claims outside of a validation environment. This code also SHOULD NOT BE COPIED.

            try
            {
                // X-Skypetoken wins over Authorization, and the Bearer prefix is cut by length
                // without checking that it is actually present.
                var tok = request?.Header("X-Skypetoken") ?? request?.Header("Authorization")?.Substring("Bearer ".Length);
                if (string.IsNullOrWhiteSpace(tok))
                {
                    return null;
                }
                // Any parse failure, including an Authorization header shorter than the prefix,
                // lands in the catch and yields null.
                var jwt = new JwtSecurityToken(tok);
                if (jwt.Payload.TryGetValue("tid", out var v))
                {
                    return v?.ToString();
                }
            }
            catch (Exception)
            {
                // There's not much that can be done here outside incrementing some metrics and moving on.
            }

            return null;
        }

        /// <summary>
        /// Returns true only when the header parses and carries user application, version and
        /// client version; tc may still be set when false is returned.
        /// </summary>
        public static bool TryGettingValidTrouterClientHeader(
            this SocketIO.Sockets.IHandshakeRequest request,
            out string tcHeader,
            out TrouterClientHeader tc)
        {
            // Headers are tried before the query, and the short name before the long one, so the
            // first non-null value wins even if it is blank.
            tcHeader = request?.Header("tc")
                ?? request?.Header("trouter-client")
                ?? request?.Query("tc")
                ?? request?.Query("trouter-client");

            tc = null;

            if (string.IsNullOrWhiteSpace(tcHeader))
            {
                return false;
            }

            tc = TrouterClientHeader.FromJsonString(tcHeader);

            if (tc is null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(tc.UserApplication)
                && !string.IsNullOrWhiteSpace(tc.Version)
                && !string.IsNullOrWhiteSpace(tc.ClientVersion);
        }

        /// <summary>
        /// Converts the handshake request into its Seal equivalent.
        /// </summary>
        /// <param name="handshakeRequest">The original request being converted to a request state.</param>
        /// <param name="logger">The logger attached to the class requesting the conversion.</param>
        /// <param name="logContext">A log fragment containing context about what is being converted and why.</param>
        public static RequestState ToSealRequestState(
            this SocketIO.Sockets.IHandshakeRequest handshakeRequest,
            ILogger logger,
            string logContext)
        {
            // Every value of a repeated header is copied, and an unparsable remote address leaves
            // ClientIPAddress unset and only logs a warning.
            Throws.IfNull(handshakeRequest, nameof(handshakeRequest));

            var result = new RequestState
            {
                HttpMethod = handshakeRequest.Method,
                RequestUri = handshakeRequest.Uri
            };

            foreach (var kvp in handshakeRequest.Headers)
            {
                foreach (var v in kvp.Value)
                {
                    result.AddRequestHeader(kvp.Key, v);
                }
            }

            if (IPAddress.TryParse(handshakeRequest.RemoteIpAddress, out var remoteIpAddress))
            {
                result.ClientIPAddress = remoteIpAddress;
            }
            else
            {
                logger.LogWarning($"Could not parse 'RemoteIpAddress'. {logContext}");
            }

            return result;
        }
    }
}
