/*
 * Periodically rechecks that an open WebSocket connection is still authorized, and disconnects it
 * when it is not. Each ValidateAuthorizationAsync call passes gates in order: disposed, transport
 * type, elapsed interval, then client filter. Only after all of them does it ask the S2S auth
 * service to validate the stored request state. A failed or throwing validation sets AuthRevoked
 * as the disconnect reason on the socket's extension and disconnects. Dispose cancels the shared
 * token, which turns later calls into no-ops and is also the token passed to validation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.Exceptions;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Time;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Logging;
using TrouterLibrary.Trouter.Model;
using TrouterLibrary.Trouter.UserActivity;

namespace TrouterLibrary.Trouter.PolicyController
{
    public sealed class SocketAuthorizationValidator : ISocketAuthorizationValidator, IDisposable
    {
        private readonly ISocket _socket;
        private readonly IS2SAuth _seal;
        private readonly RequestState _requestState;
        private readonly ITrouterConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly IClock _clock;
        private readonly LogContext _logContext;
        private readonly CancellationToken _cancellationToken;
        private readonly IClientFilter _continuousSocketAuthorizationClientFilter;
        private readonly IClientFilter.ClientInfo _clientInfo;
        private readonly SocketExtension _socketExtension;
        /// <summary>
        /// Owned by this instance. Its token serves both as the disposed flag and as the
        /// cancellation passed to validation.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Starts at construction time, so the first real check happens only after one full
        /// interval.
        /// </summary>
        private DateTimeOffset _lastCheckDateTime;

        public SocketAuthorizationValidator(
                ISocket socket,
                IS2SAuth seal,
                IClientFilter continuousSocketAuthorizationClientFilter,
                IClientFilter.ClientInfo clientInfo,
                RequestState requestState,
                LogContext logContext,
                ILogger logger,
                ITrouterConfiguration configuration,
                IClock clock)
        {
            _socket = Throws.IfNull(socket, nameof(socket));
            _seal = Throws.IfNull(seal, nameof(seal));
            _requestState = Throws.IfNull(requestState, nameof(requestState));
            _clock = Throws.IfNull(clock, nameof(clock));
            _logContext = Throws.IfNull(logContext, nameof(logContext));
            _logger = Throws.IfNull(logger, nameof(logger));
            _configuration = Throws.IfNull(configuration, nameof(configuration));
            // The socket's Extension must be a SocketExtension, because the disconnect reason is
            // written to it; anything else fails construction.
            _socketExtension = Throws.IfNull(_socket.Extension as SocketExtension, $"_socket.Extension as {nameof(SocketExtension)}");
            _continuousSocketAuthorizationClientFilter = continuousSocketAuthorizationClientFilter;
            _clientInfo = clientInfo;
            _cancellationToken = _cancellationTokenSource.Token;
            _lastCheckDateTime = clock.UtcNow;
        }

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource.Dispose();
        }

        public async Task ValidateAuthorizationAsync()
        {
            // After Dispose the token is cancelled, so every further call returns immediately.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Only WebSocket transports are revalidated; sockets on any other transport are never
            // checked or disconnected here.
            if (_socket.TransportType != TransportType.WebSocket)
            {
                return;
            }

            // Runs before the filter, so the interval mark moves forward even when the filter then
            // skips this client.
            if (!IsCheckTime())
            {
                return;
            }

            // A null client info bypasses the filter and always proceeds to validation.
            if (_clientInfo != null && !_continuousSocketAuthorizationClientFilter.IsAllowed(_clientInfo))
            {
                return;
            }

            if (!await CheckAuthorization().ConfigureAwait(false))
            {
                // The reason is set before Disconnect so it is already recorded when the
                // disconnect is processed.
                _socketExtension.ServerInitiatedDisconnectReason = ServerInitiatedDisconnectReason.AuthRevoked;
                _socket.Disconnect(false);
            }
        }

        private bool IsCheckTime()
        {
            var now = _clock.UtcNow;
            // Example: with a 5-minute interval and a last check at 10:00, a call at 10:03 returns
            // false. A call at 10:05 returns true and moves the mark to 10:05.
            if (now - _lastCheckDateTime >= _configuration.ContinuousSocketAuthorizationCheckInterval)
            {
                _lastCheckDateTime = now;
                return true;
            }

            return false;
        }

        private async Task<bool> CheckAuthorization()
        {
            try
            {
                var validationResult = await _seal.ValidateAsync(_requestState, cancellationToken: _cancellationToken).ConfigureAwait(false);
                return validationResult.IsSuccess;
            }
            catch (SealException ex)
            {
#pragma warning disable CA1848,CA2254
                _logger.LogWarning(ex, _logContext.SetEventType("SocketAuthorizationValidator - Invalid token"));
#pragma warning restore CA1848,CA2254
                return false;
            }
            catch (Exception ex)
            {
#pragma warning disable CA1848,CA2254
                _logger.LogWarning(ex, _logContext.SetEventType("SocketAuthorizationValidator - Validation error"));
#pragma warning restore CA1848,CA2254
                return false;
            }
        }
    }
}
