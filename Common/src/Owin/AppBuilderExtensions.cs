/*
 * Registers the shared middleware on an OWIN pipeline through one generic helper, so each
 * extension is a typed shortcut that forwards its arguments to a middleware constructor. Every
 * call appends to the builder and returns it, so the order in which a host chains these calls is
 * the order requests pass through the middleware. Only UseLargeRequestProtection has logic of its
 * own: it reads configuration once and may register nothing at all.
 */
using System;
using System.Net;
using Common.Owin;
using Common.Pooling;
using Common.Util;
using TrouterLibrary.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Owin;
namespace Common.Owin
{
    /// <summary>
    /// Added extenions for Owin so we can more easily use our own middleware handlers
    /// </summary>
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Number of bytes in a kilobyte
        /// </summary>
        public const int BytesInKiloByte = 1024;
        /// <summary>
        /// Simpler Application use for our middleware
        /// </summary>
        /// <typeparam name="TMiddleware">the middleware to use</typeparam>
        /// <param name="app">the builder that is used</param>
        /// <param name="args">args to the middleware constructor</param>
        /// <returns>Owin App Builder</returns>
        public static IAppBuilder UseMiddleware<TMiddleware>(this IAppBuilder app, params object[] args)
            where TMiddleware : OwinMiddleware
        {
            // Delegates to OWIN's type-based Use, which builds TMiddleware with the next
            // middleware as its first constructor argument followed by args in order, so args must
            // line up with the remaining constructor parameters.
            return global::Owin.AppBuilderUseExtensions.Use<TMiddleware>(app, args);
        }

        /// <summary>
        /// Adds the Gzip decompression to the middleware
        /// </summary>
        /// <param name="app">the Owin app builder</param>
        /// <returns>Owin App Builder</returns>
        public static IAppBuilder UseGzip(this IAppBuilder app)
        {
            return app.UseMiddleware<GzipDecompressorMiddleware>();
        }

        /// <summary>
        /// adds health checks middleware
        /// </summary>
        /// <param name="app">Owin App Builder</param>
        /// <param name="healthProbe">needed for the IsReadyToTakeTraffic method</param>
        /// <param name="perfCounters">Needed for the status check.</param>
        /// <returns>Owin App Builder</returns>
        public static IAppBuilder UseHealthChecks(this IAppBuilder app, IHealthProbe healthProbe, ICommonPerfCounters perfCounters)
        {
            // Both dependencies are handed to the middleware constructor in this order, after the
            // next middleware.
            return app.UseMiddleware<HealthChecksMiddleware>(healthProbe, perfCounters);
        }

        /// <summary>
        /// checks for Largerequest protection
        /// </summary>
        /// <param name="app">Owin App Builder</param>
        /// <param name="config">Needed for the timeout checks.</param>
        /// <param name="loggerFactory">LoggerFactory</param>
        /// <param name="sendMetrics">send count and gauge metrics</param>
        /// <returns>Owin App Builder</returns>
        public static IAppBuilder UseLargeRequestProtection(this IAppBuilder app, IOptionsMonitor<ICommonConfiguration> config, ILoggerFactory loggerFactory, Action<string, IOwinRequest> sendMetrics)
        {
            // CurrentValue is read once, at registration. Later changes seen by the options
            // monitor do not alter the limits of middleware that was already added.
            ICommonConfiguration cfg = config.CurrentValue;
            // Both limits must be positive for the middleware to be added. A zero or negative
            // duration or size leaves the pipeline unchanged, and requests then go unchecked.
            if (cfg.MaxRequestReadDuration.TotalSeconds > 0 && cfg.MaxRequestSizeInKiloBytes > 0)
            {
                // Converts kilobytes to bytes with int arithmetic; for example, 512 KB becomes
                // 524,288 bytes. A kilobyte value above 2,097,151 gives a product that does not
                // fit in an int.
                app.UseMiddleware<LargeRequestProtectorMiddleware>(loggerFactory, cfg.MaxRequestSizeInKiloBytes * BytesInKiloByte, cfg.MaxRequestReadDuration, sendMetrics);
            }
            //else are invalid - No protection but still going to allow it
            return app;
        }

        /// <summary>
        /// Attach the request logger middleware
        /// </summary>
        /// <param name="app">Owin app builder</param>
        /// <param name="loggerFactory">Logger factory</param>
        /// <returns>Owin app builder</returns>
        public static IAppBuilder UseRequestLogger(this IAppBuilder app, ILoggerFactory loggerFactory)
        {
            return app.UseMiddleware<RequestLoggerMiddleware>(loggerFactory);
        }

        /// <summary>
        /// Add the Secure connection middleware for the URIs with the given base path
        /// </summary>
        /// <param name="app">Owin App builder</param>
        /// <param name="returnCode">http response code to use if the security check fails and we are going to abort</param>
        /// <returns>Owin App builder</returns>
        public static IAppBuilder UseSecureConnection(this IAppBuilder app, HttpStatusCode returnCode)
        {
            return app.UseMiddleware<SecureConnectionMiddleware>(returnCode);
        }

        /// <summary>
        /// Add the Error handling catcher
        /// </summary>
        /// <param name="app">Owin App builder</param>
        /// <param name="loggerFactory">Logger factory</param>
        /// <param name="onErrorResponder">determines the source of the response code</param>
        /// <returns>Owin App builder</returns>
        public static IAppBuilder UseTopLevelMiddleware(this IAppBuilder app, ILoggerFactory loggerFactory, ResponseGeneratedBy onErrorResponder)
        {
            // The enum is converted by ToInvariantString before being handed over, so the
            // middleware constructor is matched against that converted value and not against
            // ResponseGeneratedBy.
            return app.UseMiddleware<TopLevelMiddleware>(loggerFactory, onErrorResponder.ToInvariantString());
        }
    }
}
