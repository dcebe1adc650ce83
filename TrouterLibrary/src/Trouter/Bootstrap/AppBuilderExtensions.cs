/*
 * Extension methods on the OWIN app builder register the service's middleware stages: security
 * headers, client authentication with an optional CAE check, large request protection, CORS,
 * anonymous sockets, legacy path mapping, a pipeline bracket and a final not-found response. OWIN
 * runs middleware in registration order, so the order in which the host calls these methods is the
 * order requests pass through the stages. Each method returns the builder so that calls chain.
 * Dependencies come in as parameters and are handed to the middleware constructors through
 * UseMiddleware arguments.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Owin;
using Common.Owin;
using Owin;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.BigData;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.PolicyController;
using TrouterLibrary.Trouter.PolicyController.Authentication;
using TrouterLibrary.Trouter.Services.AnonymousSocket;
using TrouterLibrary.Trouter.Throttlers;
using SocketIOSockets = SocketIO.Sockets;
using Trouter = TrouterLibrary.Trouter;

namespace TrouterLibrary.Trouter.Bootstrap
{
    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseSecurityHeaders(this IAppBuilder app)
        {
            // The headers are added before next() is called, so they are set before any later
            // stage can start writing the response.
            return app.Use((context, next) =>
            {
                SecurityHeaders.AddSecurityHeaders(context);
                return next();
            });
        }

        public static IAppBuilder UseAuthentication(this IAppBuilder app,
                                                    IOptionsMonitor<ITrouterConfiguration> config,
                                                    ITrouterMetrics metrics,
                                                    ILoggerFactory loggerFactory,
                                                    INotary notary,
                                                    SocketIOSockets.ISocketManager socketManager,
                                                    Func<X509Certificate2, Task> trustedClientCertValidator,
                                                    ITokenManager tokenManager,
                                                    IAuthenticationService<IOwinContext> authenticationService,
                                                    IIdentityValidator identityValidator)
        {
            // Client auth is registered first, so the CAE check only sees requests that passed it.
            app.UseMiddleware<ClientAuthMiddleware>(trustedClientCertValidator, config, loggerFactory, authenticationService);

            // The flag is read once, at pipeline build time; later config changes do not add or
            // remove the middleware.
            if(config.CurrentValue.UseCaeCheckMiddleware)
            {
                // UseMiddleware matches these arguments to the CaeCheckMiddleware constructor
                // after its next-middleware parameter. Their order must follow that constructor,
                // not this method's parameter order.
                app.UseMiddleware<CaeCheckMiddleware>(notary,
                                                      tokenManager,
                                                      socketManager,
                                                      metrics,
                                                      config,
                                                      loggerFactory,
                                                      identityValidator);
            }

            // The same builder is returned whether or not the CAE stage was added.
            return app;
        }

        /// <summary>
        /// This overload wraps a library overload of the same name that takes a callback. It adds
        /// the reporting to metrics and BigData, and the callback runs once for each closed
        /// request.
        /// </summary>
        public static IAppBuilder UseLargeRequestProtection(this IAppBuilder app,
                                                            IOptionsMonitor<ICommonConfiguration> config,
                                                            ITrouterMetrics metrics,
                                                            ILoggerFactory loggerFactory,
                                                            IBigDataClient bigDataClient)
        {
            // Reports each closed request both as a metric and as a BigData event with its full
            // URL.
            return app.UseLargeRequestProtection(config, loggerFactory, (closeConnectionReason, request) =>
            {
                metrics.SendLargeRequestProtectorMetric(closeConnectionReason);

                // AbsoluteUri includes the query string, so the reported URL carries any query
                // parameters.
                var url = request.Uri.AbsoluteUri;
                bigDataClient.SendLargeRequestProtectorEvent(closeConnectionReason, url);
            });
        }

        public static IAppBuilder UseCors(this IAppBuilder app)
        {
            // AllowAll permits any origin, header and method.
            return app.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);
        }

        /// <summary>
        /// we need to manually manage the `NotFound` case! this middleware registers 
        /// the last middleware in the owin pipeline
        /// </summary>
        public static IAppBuilder UseNotFoundResponse(this IAppBuilder app,
                                                      ITrouterPerfCounters perfCounters,
                                                      ITrouterMetrics metrics)
        {
            // Register this last; it never calls the next middleware.
            return app.UseMiddleware<NotFoundMiddleware>(perfCounters, metrics);
        }

        public static IAppBuilder UseAnonymousSocketMiddleware(this IAppBuilder app,
                                                               IAnonymousSocketMiddlewareService anonymousSocketMiddlewareService)
        {
            // Only the service is forwarded; the middleware decides which requests it handles.
            return app.UseMiddleware<AnonymousSocketMiddleware>(anonymousSocketMiddlewareService);
        }

        /// <summary>
        /// Register this before any stage that dispatches on the path. It rewrites owin.RequestPath
        /// and the query string before calling the next stage, so only stages after it see the
        /// mapped values.
        /// </summary>
        public static IAppBuilder UsePathMapping(this IAppBuilder app, ILoggerFactory loggerFactory)
        {
            return app.UseMiddleware<PathMappingMiddleware>(loggerFactory);
        }

        public static IAppBuilder UsePipelineBracket(this IAppBuilder app,
                                                     Predicate<IOwinRequest> owinPipelinePredicate,
                                                     PipelineThrottler pipelineThrottler,
                                                     ITrouterPerfCounters perfCounters)
        {
            // The arguments are reordered to match the PipelineBracketMiddleware constructor: the
            // throttler comes first, then the predicate, then the counters.
            return app.UseMiddleware<PipelineBracketMiddleware>(pipelineThrottler, owinPipelinePredicate, perfCounters);
        }


    }


}
