using Microsoft.Extensions.Logging;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using SocketIO.Sockets;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    /// <summary>
    /// Does almost all the work that the media socket middleware service does.
    /// The only difference is that this version doesn't report any metrics to the telemetry clients.
    /// </summary>
    public class AnonymousSocketMiddlewareService : IAnonymousSocketMiddlewareService
    {
        private readonly IAnonymousSocketFactory _anonymousSocketFactory;
        private readonly ITrouterClientMetadataParser _trouterClientMetadataParser;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketMiddlewareService"/> class.
        /// </summary>
        /// <param name="anonymousSocketFactory">The anonymous socket factory.</param>
        /// <param name="trouterHttpRequestParser">The trouter HTTP request parser.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        public AnonymousSocketMiddlewareService(IAnonymousSocketFactory anonymousSocketFactory, ITrouterClientMetadataParser trouterHttpRequestParser, ILoggerFactory loggerFactory)
        {
            _anonymousSocketFactory = Throws.IfNull(anonymousSocketFactory, nameof(anonymousSocketFactory));
            _trouterClientMetadataParser = Throws.IfNull(trouterHttpRequestParser, nameof(trouterHttpRequestParser));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(nameof(AnonymousSocketMiddlewareService));
        }

        /// <inheritdoc />
        public async Task ProcessAsync(IOwinContext context)
        {
            try
            {
                // A new socket object is built for every request; nothing here reuses one across
                // calls.
                IAnonymousSocket anonymousSocket = _anonymousSocketFactory.Build();

                TrouterClientMetadata clientMetadata = _trouterClientMetadataParser.Parse(context.Request);

                (ISocketInternal socket, IClientIdentity identity, SignatureData signatureData) authenticationResult = await anonymousSocket.AuthenticateAsync(context, clientMetadata)
                    .ConfigureAwait(false);

                // No signature data means the client showed no valid signature of an earlier
                // connection, so this is treated as a first connection rather than a reconnect.
                if (authenticationResult.signatureData == null)
                {
                    HandleNewConnection();
                }
                else
                {
                    HandleReconnection();
                }
            }
            catch (AnonymousSocketAuthenticationException ex)
            {
                // The request is not rejected here, so the response is left to whatever runs after
                // this service.
                _logger.LogError(ex, ex.Message);
            }
        }

        private static void HandleNewConnection()
        {
        }

        private static void HandleReconnection()
        {
        }
    }
}
