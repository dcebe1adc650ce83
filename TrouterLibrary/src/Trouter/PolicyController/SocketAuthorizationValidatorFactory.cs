/*
 * Builds a continuous authorization validator per socket, but only when the handshake's client
 * identity enforces CAE and the socket is an ISocket with a SocketExtension. Otherwise it returns
 * null, which callers must handle. All validators from one factory share a single client filter.
 * That filter starts empty and is updated whenever the ContinuousSocketAuthorizationClientFilter
 * setting changes.
 */
using System;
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
    public class SocketAuthorizationValidatorFactory : ISocketAuthorizationValidatorFactory
    {
        private readonly IS2SAuth _seal;
        private readonly ILogger _logger;
        private readonly ITrouterConfiguration _trouterConfiguration;
        private readonly ClientFilter _continuousSocketAuthorizationFilter;

        public SocketAuthorizationValidatorFactory(
                IS2SAuth seal,
                ITrouterConfiguration trouterConfiguration,
                ILoggerFactory loggerFactory)
        {
            _seal = Throws.IfNull(seal, nameof(seal));
            _trouterConfiguration = Throws.IfNull(trouterConfiguration, nameof(trouterConfiguration));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger("SocketAuthorizationValidator");
            _continuousSocketAuthorizationFilter = new ClientFilter(_logger, string.Empty);

            // The filter instance is shared, so an update here also changes the filtering of
            // validators that already exist.
            trouterConfiguration.Subscribe<string>("ContinuousSocketAuthorizationClientFilter", value => _continuousSocketAuthorizationFilter.Update(value));
        }

        /// <inheritdoc cref="ISocketAuthorizationValidatorFactory.CreateSocketAuthorizationValidator"/>
        public ISocketAuthorizationValidator CreateSocketAuthorizationValidator(
            ISocketProperties socket,
            IClientFilter.ClientInfo clientInfo,
            LogContext logCtx,
            IHandshakeRequest request)
        {
            // The SocketExtension test matches the validator constructor's requirement, so a
            // mismatched socket yields null instead of a constructor exception.
            if (request.ClientIdentity?.EnforceCae == true && socket is ISocket socketInstance  && socket.Extension is SocketExtension)
            {
                // The request state is built once at creation, and every later check revalidates
                // this same state object.
                var requestState = request.ToSealRequestState(_logger, logCtx.ToString());
                return new SocketAuthorizationValidator(socketInstance, _seal, _continuousSocketAuthorizationFilter, clientInfo, requestState, logCtx, _logger, _trouterConfiguration, SystemClock.Instance);
            }

            return null;
        }
    }
}
