using Common.Owin;
using Common.Util;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using SocketIO.Bootstrap;
using SocketIO.Sockets;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.PolicyController
{
    /// <summary>
    /// This middleware determines:
    /// 
    /// - If the requestor may use SocketId based authentication or if a signature must be provided.
    /// - The action thaht should be taken based on the signature sent by the requestor regarding CAE.
    /// 
    /// Specifically, it:
    ///  - Determines if a signature is part of the request.
    ///        - If there is a signature maybe CAE mode needs to be used.
    ///        - If there is no signature the sid in the request must identify an already authenticated socket that still exists in the local cache.
    ///  - Validates the signature, if present
    ///  - Cross-checks if the client's identity in the signature or sid matches the identity in AAD token.
    ///  - Allows the request if CAE is not used, if all checks pass or terminates it with status=401.
    ///  
    /// </summary>
    public class CaeCheckMiddleware : OwinMiddleware
    {
        /// <summary>
        /// Each value is logged and sent as a metric dimension when a request gets 401, so renaming
        /// one changes the reported metric values.
        /// </summary>
        public enum RejectionReason
        {
            InvalidSignatureAndNoValidToken,
            NoValidToken,
            IdentityMismatchSignatureToken,
            SocketIdMissingSignature,
            SocketIdInvalidSignature,
            IdentityMismatchSocketIdSignature
        }

        private readonly INotary _notary;
        private readonly IOptionsMonitor<ITrouterConfiguration> _configuration;
        private readonly ITokenManager _tokenManager;
        private readonly Authentication.IIdentityValidator _identityValidator;
        private readonly ISocketManager _socketManager;
        private readonly ITrouterMetrics _metrics;
        private readonly ILogger _logger;

        public CaeCheckMiddleware(OwinMiddleware next, INotary notary, ITokenManager tokenManager, ISocketManager socketManager, ITrouterMetrics metrics, IOptionsMonitor<ITrouterConfiguration> configuration, ILoggerFactory loggerFactory, Authentication.IIdentityValidator identityValidator)
            : base(next)
        {
            _notary = Throws.IfNull(notary, nameof(notary));
            _socketManager = Throws.IfNull(socketManager, nameof(socketManager));
            _configuration = Throws.IfNull(configuration, nameof(configuration));
            _tokenManager = Throws.IfNull(tokenManager, nameof(tokenManager));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(CaeCheckMiddleware));
            _metrics = Throws.IfNull(metrics, nameof(metrics));
            _identityValidator = Throws.IfNull(identityValidator, nameof(identityValidator));
        }

        /// <summary>
        /// Runs after ClientAuthMiddleware has had the chance to store a token identity on the
        /// context; that identity is null when no token was validated.
        /// </summary>
        public override Task Invoke(IOwinContext context)
        {
            IOwinRequest request = context.Request;
            // The socket lookup and the signature check both run before the decision, so the log
            // and the metric can describe either one even when only one decides the outcome.
            ISocket existingSocket = ExistingSocketForRequest(request);
            (SignatureData SignatureData, ISignatureValidationResult SignatureValidationResult)? signatureDataAndResult = ExtractAndValidateSignature(request); // might be null
            if (signatureDataAndResult is { } optSigDataAndResult)
            {
                // Stored whether the signature is valid or not, so later metrics can see the
                // result.
                request.Context.SetSignatureValidationResult(optSigDataAndResult.SignatureValidationResult); // For metrics
            }
            IClientIdentity tokenIdentity = request.Context.GetClientIdentity(); // might be null
            (bool shouldAllow, RejectionReason? rejectionReason) = ShouldAllowRequest(tokenIdentity, existingSocket, signatureDataAndResult);

            if (shouldAllow)
            {
                // Validation has succeeded, send request downstream
                return Next.Invoke(context);
            }

            string logContext = GetLogContext(existingSocket, signatureDataAndResult);
            string trouterClientPlatform = GetTrouterClientPlatform(request, existingSocket);
            _logger.LogWarning("CaeCheckMiddleware rejected request, reason {Reason}, platform={Platform}, returning 401. {LogContext}, {Request}",
                rejectionReason, trouterClientPlatform, logContext, request.ToDebugString());

            // The CAE flag is reported as false when no signature was sent at all.
            _metrics.SendCaeMiddlewareRejectionMetric((rejectionReason?.ToInvariantString()) ?? "null",
                                                      (signatureDataAndResult != null) && signatureDataAndResult.Value.SignatureData.SignedContinuousAccessEvaluation,
                                                      trouterClientPlatform);

            return context.WriteAsyncStatusCode(HttpStatusCode.Unauthorized, false);
        }

        /// <summary>
        /// The order matters: a live socket id takes precedence over a bare signature, and a
        /// signature is only checked here when no socket matched.
        /// </summary>
        private (bool ShouldAllow, RejectionReason? RejectReason) ShouldAllowRequest(IClientIdentity tokenIdentity, ISocket existingSocket,
            (SignatureData, ISignatureValidationResult)? signatureDataAndResult)
        {
            // We distinguish 3 cases:
            // 1. Request contains sid of existing unexpired socket
            // 2. Signature (possibly CAE) present
            // 3. none of those

            if (existingSocket is object) // Case 1
            {
                // A request naming an existing socket must always carry a valid signature for that
                // same socket, even when a valid token is present.
                return ProcessSocketIdAuthenticatedRequest(existingSocket, signatureDataAndResult, tokenIdentity);
            }

            if (signatureDataAndResult is { } optSigDataAndResult) // Case 2
            {
                return ProcessSignatureAuthenticatedRequest(optSigDataAndResult, tokenIdentity);
            }

            // Case 3, we'll let the next middle handle authentication with AAD token in the header
            return (true, null);
        }

        private (bool ShouldAllow, RejectionReason? RejectReason) ProcessSignatureAuthenticatedRequest((SignatureData SigData, ISignatureValidationResult Result) signatureDataAndResult,
            IClientIdentity tokenIdentity)
        {
            (SignatureData validSignature, ISignatureValidationResult sigValidation) = signatureDataAndResult;
            // A valid non-CAE signature is enough by itself; the token is not consulted.
            if (sigValidation.IsValid)
            {
                if (!validSignature.SignedContinuousAccessEvaluation)
                {
                    return (true, null);
                }

                // CAE, so we have to check that AAD token identity matches identity from signature
                return _identityValidator.SignatureIdentityMatches(validSignature.SignedResource, tokenIdentity)
                    ? (true, null)
                    : (false, RejectionReason.IdentityMismatchSignatureToken);
            }

            // Signature is not valid, so we send 401 unless the identity in the AAD token was validated by intermediate layers in the call stack, downstream
            return tokenIdentity is null
                ? (false, RejectionReason.InvalidSignatureAndNoValidToken)
                : (true, null);
        }

        private (bool ShouldAllow, RejectionReason? RejectReason) ProcessSocketIdAuthenticatedRequest(ISocket existingSocket, (SignatureData, ISignatureValidationResult)? signatureDataAndResult,
            IClientIdentity tokenIdentity)
        {
            // With SocketID based authentication, the client also sent a signature header. We just have to validate that:

            // 1. Signature must be present
            if (signatureDataAndResult == null)
            {
                return (false, RejectionReason.SocketIdMissingSignature);
            }

            (SignatureData validSignature, ISignatureValidationResult sigValidation) = signatureDataAndResult.Value;
            // 2. Signature is valid
            if (!sigValidation.IsValid)
            {
                return (false, RejectionReason.SocketIdInvalidSignature);
            }

            // 3. Signature is for the socket
            if (!SocketIdentityMatchesSignature(validSignature, existingSocket))
            {
                return (false, RejectionReason.IdentityMismatchSocketIdSignature);
            }

            // 4. If signature is CAE, identities must match
            if (!validSignature.SignedContinuousAccessEvaluation)
            {
                // Without CAE the socket match is enough; with CAE the token identity must also
                // match the signed resource.
                return (true, null);
            }

            return _identityValidator.SignatureIdentityMatches(validSignature.SignedResource, tokenIdentity)
                ? (true, null)
                : (false, RejectionReason.IdentityMismatchSignatureToken);
        }

        /// <summary>
        /// Compares the identities in the valid signature with the one in the socket.
        /// Note that the format is similar, but not identical (socket identity has a max length of 128 for example, and is lower cased).
        /// </summary>
        private bool SocketIdentityMatchesSignature(SignatureData validSignature, ISocket socket)
        {
            // A direct cast throws if Extension is of another type; the null check below only
            // covers a missing extension.
            SocketExtension socketExtension = (SocketExtension)socket.Extension;
            if (socketExtension is null)
            {
                // Unlikely - safety catch
                _logger.LogWarning("socket.Extension missing");
                return false;
            }

            if (validSignature.SignedResource == null)
            {
                // also very unlikely since -- signature is valid, and token must be valid for signature to be valid
                _logger.LogWarning("Valid signature is missing SignedResource");
                return false;
            }

            (string connectionId, byte[] signatureUsernameHash, _) = _tokenManager.ExtractId(validSignature.SignedResource);
            // An empty hash is rejected so that an empty hash on both sides can never count as a
            // match.
            if (signatureUsernameHash == null || socketExtension.UsernameHash == null || signatureUsernameHash.Length == 0)
            {
                _logger.LogWarning("Username data is empty in socket or signature");
                return false;
            }

            // A constant-time comparison keeps the time taken from revealing how many leading
            // bytes match.
            if (!socketExtension.UsernameHash.SequenceConstTimeEqual(signatureUsernameHash))
            {
                _logger.LogWarning("Identity in socket.Extension differs from identity in signature");
                return false;
            }

            return true;
        }

        private (SignatureData SignatureData, ISignatureValidationResult SignatureValidationResult)? ExtractAndValidateSignature(IOwinRequest request)
        {
            // Without a "sig" query value no signature is assumed, and the result is null rather
            // than a failed validation.
            if (request.Query["sig"] == null)
            {
                return null;
            }

            SignatureData signatureDataFromRequest = ExtractSignatureDataFromRequest(request);
            SignatureValidationResult signatureValidationResult = _notary.Validate(signatureDataFromRequest, request.Query["sig"], NotarizedPermission.Connect,
                _configuration.CurrentValue.DisconnectWarningInterval);

            return (signatureDataFromRequest, signatureValidationResult);
        }

        private static SignatureData ExtractSignatureDataFromRequest(IOwinRequest request)
        {
            // Missing or unparseable "st" and "se" values leave the timestamps at 0; the notary
            // then decides whether that is valid.
            long.TryParse(request.Query["st"], out long startUnixTimestamp);
            long.TryParse(request.Query["se"], out long expiryUnixTimestamp);

            return new SignatureData
            {
                SignedResource = request.Query["sr"],
                SignedStartUnixTimestamp = startUnixTimestamp,
                SignedExpiryUnixTimestamp = expiryUnixTimestamp,
                SignedPermissions = request.Query["sp"] ?? nameof(NotarizedPermission.Connect).ToLowerInvariant(),
                SignedContinuousAccessEvaluation = request.Query["scae"] == "1",
                Issuer = request.Query["issuer"]
            };
        }

        private ISocket ExistingSocketForRequest(IOwinRequest request)
        {
            // Only socketio requests can include socketID
            if (request.Path.Value?.StartsWith("/socket.io/", StringComparison.Ordinal) == true)
            {
                // Check to see if the socket exists in manager
                string secretSocketId = new SocketIORequest(request).GetSecretSocketID();

                // An empty socket id is treated like none, so the manager is never asked for it.
                if (!string.IsNullOrEmpty(secretSocketId))
                {
                    return _socketManager.GetInstance(secretSocketId);
                }
            }

            return null;
        }

        private static string GetTrouterClientPlatform(IOwinRequest request, ISocket existingSocket)
        {
            string requestClientHeader = request.GetTrouterClientHeader();
            // The header on the request wins; the header saved on the socket is used only when the
            // request has none. Both may be null when there is no socket.
            if (requestClientHeader == null)
            {
                return Util.GetTrouterClientType(((SocketExtension)existingSocket?.Extension)?.ClientHeader);
            }
            else // There is a client header in the request, so we take preference to it
            {
                // Parse it
                TrouterClientHeader clientHeader = TrouterClientHeader.FromJsonString(requestClientHeader);
                return Util.GetTrouterClientType(clientHeader);
            }
        }
       
        /// <summary>
        /// The log context should be a subset of the CV since our background agent can already parse/format
        /// that into wonderful tables (see "Trouter_CaeRequestCv" table).
        /// But it's still useful to output some information in the log.
        /// </summary>
        private string GetLogContext(ISocket existingSocket, (SignatureData SignatureData, ISignatureValidationResult SignatureValidationResult)? sigAndValidation)
        {
            // Might seem odd to extract the conn id from the sig/token, but we definitely want this.
            // Consider if there is a connection pool going on between our IO layer and the client - e.g. API Edge.
            // Then we don't want to bail due to identity mismatch
            string connectionIdFromSignature = "";
            if (sigAndValidation != null)
            {
                (connectionIdFromSignature, _, _) = _tokenManager.ExtractId(sigAndValidation.Value.SignatureData.SignedResource);
            }

            string connectionIdFromSocket = "";
            var socketExtension = (SocketExtension)existingSocket?.Extension;
            if (socketExtension != null)
            {
                connectionIdFromSocket = socketExtension.ConnectionId;
            }

            StringBuilder sb = new StringBuilder("(");
            // With no signature these fields print as empty, since the null-conditional yields
            // null.
            sb.Append($"scae={sigAndValidation?.SignatureData.SignedContinuousAccessEvaluation}, ");
            sb.Append("sigValid=" + sigAndValidation?.SignatureValidationResult.IsValid + ", ");
            sb.Append("sigReason=" + sigAndValidation?.SignatureValidationResult.FailureReason + ", ");
            sb.Append("connIdSig=" + connectionIdFromSignature + ", ");
            sb.Append("connIdSocket=" + connectionIdFromSocket + ", ");

            sb.Append(")");
            return sb.ToString();
        }
    }
}
