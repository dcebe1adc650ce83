/*
 * OWIN middleware that decides, before passing each request on, whether its response should carry
 * a Connection: close header. It asks for closing while the program is not running or is stopping,
 * and otherwise at random, using the probability read from the current configuration on every
 * request. Each close is logged at debug level and counted in metrics under its reason. The next
 * middleware is always invoked, whether or not the header was set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Owin;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.R9.Extensions.Diagnostics;
using TrouterLibrary.Interfaces;

namespace TrouterLibrary.Forwarder
{
    public class ConnectionCloseMiddleware : OwinMiddleware
    {
        private readonly ILogger _logger;
        private readonly IOptionsMonitor<IForwarderConfiguration> _config;
        private readonly IForwarderMetrics _metrics;
        private readonly IProgramStatus _programStatus;

        public ConnectionCloseMiddleware(OwinMiddleware next,
            ILoggerFactory loggerFactory,
            IOptionsMonitor<IForwarderConfiguration> config,
            IForwarderMetrics metrics,
            IProgramStatus programStatus)
            : base(next)
        {
            // Only checked for null; the factory is used once below to create the logger and is
            // not kept.
            _ = Throws.IfNull(loggerFactory);
            _config = Throws.IfNull(config);
            _metrics = Throws.IfNull(metrics);
            _programStatus = Throws.IfNull(programStatus);

            _logger = loggerFactory.CreateLogger("ConnectionCloseMiddleware");
        }

        public override Task Invoke(IOwinContext context)
        {
            (bool shouldClose, string reason) = ShouldClose();

            if (shouldClose)
            {
                _logger.LogDebug("Sending Connection:close header in response (reason={reason}, protocol={protocol})", reason, context.Request.Protocol);
                _metrics.SendConnectionClose(reason);
                context.Response.SetConnectionCloseHeader();
            }

            return Next.Invoke(context);
        }

        private (bool shouldClose, string reason) ShouldClose()
        {
            if (_programStatus.IsNotRunningOrStopping())
            {
                return (true, "NotRunningOrStopping");
            }

            // A probability of 0 or less skips the random draw. With 0.25, a draw below 0.25
            // closes about one response in four; since NextDouble returns values in [0, 1), a
            // probability of 1 or more closes every one.
            if (_config.CurrentValue.ConnectionCloseProbability > 0 && _random.Value!.NextDouble() < _config.CurrentValue.ConnectionCloseProbability)
            {
                return (true, "ProbabilityCheck");
            }

            return (false, default!);
        }

        /// <summary>
        /// One Random per thread, because a single Random instance must not be used from several
        /// threads at once.
        /// </summary>
        private static readonly ThreadLocal<Random> _random = new ThreadLocal<Random>(() => new Random());
    }
}
