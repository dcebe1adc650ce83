/*
 * Builds one AnonymousSocket per call, each wrapping a new socket from the SocketManager. Every
 * instance shares the factory's configuration, authentication service, validators, notary and
 * logger factory. All instances also share a single failed-attempt metric created here. Since an
 * AnonymousSocket can complete only one handshake, each connection needs its own instance from
 * Build.
 */
namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    using Common.Pooling;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Microsoft.R9.Extensions.Diagnostics;
    using Microsoft.R9.Extensions.Metering;
    using Model;
    using PolicyController.Authentication;
    using SocketIO.Bootstrap;
    using SocketIO.Sockets;
    using TrouterLibrary.Interfaces;
    using TrouterLibrary.Trouter.Core;

    /// <summary>
    /// Factory class for anonymous sockets.
    /// </summary>
    public class AnonymousSocketFactory : IAnonymousSocketFactory
    {
        private readonly IOptionsMonitor<ITrouterConfiguration> _config;
        private readonly SocketManager _socketManager;
        private readonly SocketIOConfig _socketIOConfig;
        private readonly IAuthenticationService<AnonymousSocketAuthenticationContext> _authenticationService;
        private readonly IIdentityValidator _identityValidator;
        private readonly INotary _notary;
        private readonly FailedConnectionAttemptMetric _failedConnectionAttemptMetric;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketFactory"/> class.
        /// </summary>
        public AnonymousSocketFactory(IOptionsMonitor<ITrouterConfiguration> config, SocketManager socketManager, SocketIOConfig socketIOConfig, IAuthenticationService<AnonymousSocketAuthenticationContext> authenticationService, IIdentityValidator identityValidator, IMeter meter, INotary notary, ILoggerFactory loggerFactory)
        {
            // Each dependency except the meter-derived metric is null-checked and stored for reuse
            // by every Build call.
            _config = Throws.IfNull(config, nameof(config));
            _socketManager = Throws.IfNull(socketManager, nameof(socketManager));
            _socketIOConfig = Throws.IfNull(socketIOConfig, nameof(socketIOConfig));
            _authenticationService = Throws.IfNull(authenticationService, nameof(authenticationService));
            _identityValidator = Throws.IfNull(identityValidator, nameof(identityValidator));
            // The meter is null-checked and the metric instrument is created once here, so every
            // socket built by this factory records failed attempts into the same instrument.
            _failedConnectionAttemptMetric = Metric.CreateFailedConnectionAttemptMetric(Throws.IfNull(meter, nameof(meter)));
            _notary = Throws.IfNull(notary, nameof(notary));
            _loggerFactory = Throws.IfNull(loggerFactory, nameof(loggerFactory));
        }

        /// <inheritdoc />
        public IAnonymousSocket Build()
        {
            // NewInstance supplies the underlying socket. The AnonymousSocket constructor attaches
            // its callbacks at once, before any connection is made.
            return new AnonymousSocket(_socketManager.NewInstance(), _config, _socketIOConfig, _authenticationService, _identityValidator, _notary, _failedConnectionAttemptMetric, _loggerFactory);
        }
    }
}
