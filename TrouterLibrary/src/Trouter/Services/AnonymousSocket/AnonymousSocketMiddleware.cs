namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.Owin;
    using Microsoft.R9.Extensions.Diagnostics;
    using Model;

    /// <summary>
    /// This middleware invokes the anonymous socket implementation when a new websocket is requested and the specification in the path and headers are provided.
    /// </summary>
    sealed class AnonymousSocketMiddleware : OwinMiddleware
    {
        private readonly IAnonymousSocketMiddlewareService _service;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnonymousSocketMiddleware" /> class with the service to utilize.
        /// This service will process the websocket if appropriate and should be injectable.
        /// </summary>
        /// <param name="next">The next middleware in this piped architecture this should continue to.</param>
        /// <param name="service">The service that will process the websocket.</param>
        public AnonymousSocketMiddleware(OwinMiddleware next, IAnonymousSocketMiddlewareService service)
            : base(next)
        {
            _service = Throws.IfNull(service, nameof(service));
        }

        /// <summary>
        /// Invokes the middleware. This determines if the service should be invoked.
        /// </summary>
        /// <param name="context">The Owin context for this websocket request.</param>
        /// <returns>A task.</returns>
        public override Task Invoke(IOwinContext context)
        {
            // Only requests whose path begins with /v4/w go to the anonymous socket service; all
            // other requests move on down the pipeline.
            if (!IsAnonymousConnect(context))
            {
                return Next.Invoke(context);
            }

            // Matched requests are handled here alone and do not reach the next middleware.
            return _service.ProcessAsync(context);
        }

        private static bool IsAnonymousConnect(IOwinContext httpContext)
        {
            // path starts with v4
            return httpContext?.Request?.Path.Value?.StartsWith("/v4/w", StringComparison.Ordinal) == true;
        }
    }
}
