using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Owin;

namespace SocketIO.Bootstrap
{
    using Bootstrap;
    using Sockets;
    using TrouterLibrary.Interfaces;

    /// <summary>
    /// Registers the middleware on the OWIN pipeline. The arguments after the builder are passed
    /// positionally to the SocketIOMiddleware constructor.
    /// </summary>
    public static class AppBuilderExtension
    {
        /// <summary>
        /// socketManager defaults to null, but the middleware constructor throws on a null manager,
        /// so callers must always supply one.
        /// </summary>
        public static IAppBuilder UseSocketIO(
            this IAppBuilder builder,
            IOptionsMonitor<ITrouterConfiguration> trouterConfiguration,
            ILoggerFactory loggerFactory,
            SocketIOConfig socketIOConfig,
            Func<ISocketConfig, IHandshakeRequest, IHandshakeResponse, Task> handshaker,
            SocketManager socketManager = null)
        {
            // OWIN matches these objects to the constructor parameters by order. Their order must
            // stay aligned with the SocketIOMiddleware constructor.
            builder.Use(
                typeof(SocketIOMiddleware),
                trouterConfiguration,
                loggerFactory,
                socketIOConfig,
                handshaker,
                socketManager);

            return builder;
        }
    }

    /// <summary>
    /// Settings shared by the middleware and its transports. Validate requires PerfCounters,
    /// WebSocketSweeper and SocketIOEvents to be set.
    /// </summary>
    public class SocketIOConfig
    {
        /// <summary>
        /// Gets or sets the size of the message size limit in bytes.
        /// </summary>
        /// <value>
        /// The size of the message size limit in bytes.
        /// </value>
        public int MessageSizeLimitInBytes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [compress long poll response].
        /// </summary>
        /// <value>
        /// <c>true</c> if [compress long poll response]; otherwise, <c>false</c>.
        /// </value>
        public bool CompressLongPollResponse { get; set; }

        /// <summary>
        /// Gets or sets the trouter node.
        /// </summary>
        /// <value>
        /// The trouter node.
        /// </value>
        public string TrouterNode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is integration env.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is integration env; otherwise, <c>false</c>.
        /// </value>
        public bool IsIntegrationEnv { get; set; }

        /// <summary>
        /// Gets or sets the perf counters.
        /// </summary>
        /// <value>
        /// The perf counters.
        /// </value>
        public ISocketIOPerfCounters PerfCounters { get; set; }

        /// <summary>
        /// Gets or sets the web socket sweeper.
        /// </summary>
        /// <value>
        /// The web socket sweeper.
        /// </value>
        public Common.Owin.IWebSocketSweeper WebSocketSweeper { get; set; }

        /// <summary>
        /// Gets or sets the socket io events.
        /// </summary>
        /// <value>
        /// The socket io events.
        /// </value>
        public Events.ISocketIOEvents SocketIOEvents { get; set; }

        /// <summary>
        /// Called from the middleware constructor, so a missing dependency fails at startup rather
        /// than on the first request.
        /// </summary>
        public void Validate()
        {
            Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(this.PerfCounters, nameof(this.PerfCounters));
            Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(this.WebSocketSweeper, nameof(this.WebSocketSweeper));
            Microsoft.R9.Extensions.Diagnostics.Throws.IfNull(this.SocketIOEvents, nameof(this.SocketIOEvents));
        }
    }
}
