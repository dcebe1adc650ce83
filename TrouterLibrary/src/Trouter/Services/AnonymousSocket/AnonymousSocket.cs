/*
 * Authenticates a new websocket before it is handed on. AuthenticateAsync connects the socket over
 * a WebSocketTransport and then waits up to ten seconds for one user.authenticate event. The
 * socket callbacks set in the constructor either complete a TaskCompletionSource with the parsed
 * request or fault it for any other packet or event. AwaitAuthenticationRequest detaches them once
 * the wait ends. The request then goes to the authentication service, and Validate returns the
 * socket and identity, with signature data only when the signature checks out. Each failure path
 * disconnects with a JSON reason, counts a failed attempt and throws
 * AnonymousSocketAuthenticationException.
 */
namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using Common.DataStructures;
    using Common.Tasks;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Microsoft.IC3.Auth.Seal.Core;
    using Microsoft.IC3.Auth.Seal.Core.Exceptions;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;
    using Microsoft.R9.Extensions.Metering;
    using Model;
    using PolicyController.Authentication;
    using SocketIO.Bootstrap;
    using SocketIO.Sockets;
    using SocketIO.Transports;
    using TrouterLibrary.Interfaces;
    using Core;

    /// <summary>
    /// Anonymous socket that is able to authenticate.
    /// </summary>
    public sealed class AnonymousSocket : IAnonymousSocket
    {
        /// <summary>
        /// Status code recorded with every failed-attempt metric written by Disconnect.
        /// </summary>
        private const string StatusCodeUnauthorized = "401";
        private const string AuthenticationEventName = "user.authenticate";
        /// <summary>
        /// The four reason strings below are sent in the disconnect payload and also used as the
        /// reason dimension of the failed-attempt metric.
        /// </summary>
        private const string IncorrectDataDisconnectionReason = "incorrectadata";
        private const string TimeoutDisconnectionReason = "timeout";
        private const string AuthenticationFailedReason = "authenticationfailed";
        private const string ClaimsChallengeReason = "claimschallenge";
        /// <summary>
        /// Version value recorded on the failed-attempt metric.
        /// </summary>
        private const string Version = "v4anonymous";

        /// <summary>
        /// Prefix that a raw packet must start with for OnRawData to return false; it is encoded
        /// once and shared by all instances.
        /// </summary>
        private static readonly byte[] _fiveColon = Encoding.UTF8.GetBytes("5:");

        private readonly ISocketInternal _socket;
        private readonly IOptionsMonitor<ITrouterConfiguration> _config;
        private readonly SocketIOConfig _socketIOConfig;
        private readonly IAuthenticationService<AnonymousSocketAuthenticationContext> _authenticationService;
        private readonly IIdentityValidator _identityValidator;
        private readonly INotary _notary;
        private readonly FailedConnectionAttemptMetric _failedConnectionAttemptMetric;
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// One-shot handoff from the socket callbacks to AuthenticateAsync. OnEvent completes it
        /// with a request, FailAuthenticationIncorrectData faults it, and a timeout cancels it.
        /// Because it can complete only once, an instance serves a single authentication.
        /// </summary>
        private readonly TaskCompletionSource<AnonymousSocketAuthenticationRequest> _authenticationRequestAwaiter = new TaskCompletionSource<AnonymousSocketAuthenticationRequest>();

        internal AnonymousSocket(
            ISocketInternal socket,
            IOptionsMonitor<ITrouterConfiguration> config,
            SocketIOConfig socketIOConfig,
            IAuthenticationService<AnonymousSocketAuthenticationContext> authenticationService,
            IIdentityValidator identityValidator,
            INotary notary,
            FailedConnectionAttemptMetric failedConnectionAttemptMetric,
            ILoggerFactory loggerFactory)
        {
            _socket = Throws.IfNull(socket, nameof(socket));
            _config = Throws.IfNull(config, nameof(config));
            _socketIOConfig = Throws.IfNull(socketIOConfig, nameof(socketIOConfig));
            _authenticationService = Throws.IfNull(authenticationService, nameof(authenticationService));
            _identityValidator = Throws.IfNull(identityValidator, nameof(identityValidator));
            _notary = Throws.IfNull(notary, nameof(notary));
            _failedConnectionAttemptMetric = failedConnectionAttemptMetric;
            _loggerFactory = Throws.IfNull(loggerFactory, nameof(loggerFactory));

            // The handlers are attached in the constructor, before AuthenticateAsync calls
            // Connect, so the first packet from the client is already checked. They stay attached
            // until AwaitAuthenticationRequest clears them.
            _socket.OnEvent = OnEvent;
            _socket.OnRawData = OnRawData;

            // The connected, disconnected and terminated callbacks are replaced with this no-op
            // while the handshake runs.
            void DiscardEvent(ISocket e) { }

            _socket.OnConnected = DiscardEvent;
            _socket.OnDisconnected = DiscardEvent;
            _socket.OnTerminated = DiscardEvent;
        }

        public async Task<(ISocketInternal, IClientIdentity, SignatureData)> AuthenticateAsync(IOwinContext context, TrouterClientMetadata trouterClientData)
        {
            WebSocketTransport transport = BuildTransport(_loggerFactory, _socketIOConfig, context);

            await _socket.Connect(transport).ConfigureAwait(false);
            // The ten-second limit starts only after Connect completes. If the awaiter was
            // faulted, the exception set by FailAuthenticationIncorrectData is rethrown here, and
            // the socket has already been disconnected.
            AnonymousSocketAuthenticationRequest authRequest = await AwaitAuthenticationRequest(TimeSpan.FromSeconds(10)).ConfigureAwait(false);

            AnonymousSocketAuthenticationContext authContext = new AnonymousSocketAuthenticationContext(authRequest, trouterClientData);
            var result = await _authenticationService.AuthenticateAsync(authContext).ConfigureAwait(false);

            // A failed result is checked for a claims challenge so that the client receives the
            // WWW-Authenticate challenge text. Any other failure, and a null result, which matches
            // neither pattern, falls through to the authenticationfailed disconnect below.
            if (result is { IsSuccess: false })
            {
                if (result.Error is ArtifactValidationRequiringClaimsChallengeException e)
                {
                    Disconnect(ClaimsChallengeReason, e.ClaimsChallengeWwwAuthenticateHeader);

                    throw new AnonymousSocketAuthenticationException();
                }
            }
            else if (result is { IsSuccess: true })
            {
                // Success returns without disconnecting; the signature checks in Validate only
                // decide whether signature data is returned.
                return Validate(authContext.AuthenticationRequest, result);
            }

            Disconnect(AuthenticationFailedReason);

            throw new AnonymousSocketAuthenticationException();
        }

        private static WebSocketTransport BuildTransport(ILoggerFactory loggerFactory, SocketIOConfig socketIOConfig, IOwinContext httpContext)
        {
            return new WebSocketTransport(loggerFactory, httpContext, socketIOConfig.WebSocketSweeper, socketIOConfig);
        }

        private static SignatureData ToSignatureData(AnonymousSocketAuthenticationRequest authRequest)
        {
            return new SignatureData
            {
                Issuer = authRequest.Issuer,
                SignedStartUnixTimestamp = authRequest.SignedStart,
                SignedExpiryUnixTimestamp = authRequest.SignedExpiry,
                SignedPermissions = authRequest.SignedPermissions,
                SignedResource = authRequest.SignedResource,
            };
        }

        /// <summary>
        /// Packets starting with "5:" return false. Any other packet disconnects with
        /// incorrectadata, faults the awaiter and returns true. For example, "5:::{}" returns
        /// false, while "3:::x" ends the handshake.
        /// </summary>
        private bool OnRawData(ISocket socket, ArraySegment<byte> arraySegment)
        {
            if (arraySegment.StartsWith(_fiveColon))
            {
                return false;
            }

            FailAuthenticationIncorrectData("Forbidden Socket.IO packet");
            return true;
        }

        /// <summary>
        /// The awaiter completes only for an event named user.authenticate, compared
        /// case-insensitively, whose arguments parse to a request. A different name or unparseable
        /// arguments fail the handshake, and the method always returns null.
        /// </summary>
        private IEventArguments OnEvent(ISocket s, string name, IEventArguments args)
        {
            if (!string.Equals(name, AuthenticationEventName, StringComparison.OrdinalIgnoreCase))
            {
                FailAuthenticationIncorrectData($"Forbidden event");
                return null;
            }

            AnonymousSocketAuthenticationRequest request = ParseEvent(args);

            if (request == null)
            {
                FailAuthenticationIncorrectData("Invalid JSON");
                return null;
            }

            _authenticationRequestAwaiter.SetResult(request);
            return null;
        }

        /// <summary>
        /// On timeout the socket is disconnected with the timeout reason and the awaiter is
        /// canceled before the exception is thrown. The finally block detaches every callback
        /// whether the wait succeeded, faulted or timed out, so later packets no longer reach this
        /// instance.
        /// </summary>
        private async Task<AnonymousSocketAuthenticationRequest> AwaitAuthenticationRequest(TimeSpan timeOut)
        {
            try
            {
                return await _authenticationRequestAwaiter.Task.WithTimeout(timeOut).ConfigureAwait(false);
            }
            catch (TimeoutException e)
            {
                Disconnect(TimeoutDisconnectionReason);
                _authenticationRequestAwaiter.SetCanceled();
                throw new AnonymousSocketAuthenticationException("Waiting for authentication handshake has timed out", e);
            }
            finally
            {
                _socket.OnEvent = null;
                _socket.OnRawData = null;
                _socket.OnConnected = null;
                _socket.OnDisconnected = null;
                _socket.OnTerminated = null;
            }
        }

        /// <summary>
        /// The identity is always taken from the validation result. Signature data is returned only
        /// when three checks pass: a signature is present, the notary accepts it for the Connect
        /// permission with the configured DisconnectWarningInterval, and the signed resource
        /// matches the identity. Otherwise the tuple still carries the socket and identity, but
        /// with null signature data.
        /// </summary>
        private (ISocketInternal, IClientIdentity, SignatureData) Validate(AnonymousSocketAuthenticationRequest authenticationRequest, ValidationResult validationResult)
        {
            IClientIdentity clientIdentity = _authenticationService.RetrieveClientIdentity(validationResult);

            if (string.IsNullOrEmpty(authenticationRequest.Signature))
            {
                return (_socket, clientIdentity, null);
            }

            SignatureData signatureData = ToSignatureData(authenticationRequest);
            if (!_notary.Validate(signatureData, authenticationRequest.Signature, NotarizedPermission.Connect, _config.CurrentValue.DisconnectWarningInterval).IsValid)
            {
                return (_socket, clientIdentity, null);
            }

            if (!_identityValidator.SignatureIdentityMatches(authenticationRequest.SignedResource, clientIdentity))
            {
                return (_socket, clientIdentity, null);
            }

            return (_socket, clientIdentity, signatureData);
        }

        /// <summary>
        /// Disconnects first, then faults the awaiter so that the pending wait in AuthenticateAsync
        /// throws with this reason in its message.
        /// </summary>
        private void FailAuthenticationIncorrectData(string reason)
        {
            Disconnect(IncorrectDataDisconnectionReason);
            _authenticationRequestAwaiter.SetException(new AnonymousSocketAuthenticationException($"Anonymous socket authentication has failed: {reason}"));
        }

        /// <summary>
        /// The challenge is empty, so it is sent as an empty JSON string.
        /// </summary>
        private void Disconnect(string reason)
        {
            Disconnect(reason, string.Empty);
        }

        /// <summary>
        /// Only the challenge is JSON-encoded; the reason is always one of this class's constants.
        /// For example, Disconnect("timeout") sends {"reason": "timeout", "challenge": "" } and
        /// adds 1 to the metric with timeout, 401, v4anonymous and unknown.
        /// </summary>
        private void Disconnect(string reason, string challenge)
        {
            string encodedChallenge = JsonEncodedText
                .Encode(challenge)
                .ToString();

            _socket.Disconnect($"{{\"reason\": \"{reason}\", \"challenge\": \"{encodedChallenge}\" }}");
            _failedConnectionAttemptMetric.Add(1, reason, StatusCodeUnauthorized, Version, "unknown");
        }

        /// <summary>
        /// The arguments are read as a JSON array whose first element is the request. Null
        /// arguments, a null or empty array, and any exception during deserialization all yield
        /// null, which OnEvent reports as invalid JSON.
        /// </summary>
        internal static AnonymousSocketAuthenticationRequest ParseEvent(IEventArguments args)
        {
            if (args == null)
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<AnonymousSocketAuthenticationRequest[]>(args.ToJson())?.FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
