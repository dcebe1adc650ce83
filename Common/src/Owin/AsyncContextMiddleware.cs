/*
 * Initializes the async logging context at the start of each request and then runs the rest of the
 * pipeline, so everything downstream runs after Init has been called for that request.
 */
using System.Net.Mime;

namespace Common.Owin
{
using System.Threading.Tasks;
using Common.Logging;
    using Common.Util;
using Microsoft.Owin;

    /// <summary>
    /// Middleware to init Context Module.
    /// </summary>
    public sealed class AsyncContextMiddleware : OwinMiddleware
    {
        private readonly IAsyncLoggingContext _asyncLoggingContext;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="next">next OwinMiddleware to use</param>
        /// <param name="asyncLoggingContext">Context</param>
        public AsyncContextMiddleware(OwinMiddleware next, IAsyncLoggingContext asyncLoggingContext)
            : base(next)
        {
            _asyncLoggingContext = asyncLoggingContext;
        }

        /// <summary>
        /// Invokes the middleware
        /// </summary>
        /// <param name="context">the Owin context</param>
        public override async Task Invoke(IOwinContext context)
        {
            // Init must stay ahead of Next.Invoke; placing it after the await would let downstream
            // handling run before the context is set up.
            _asyncLoggingContext.Init();
            await Next.Invoke(context).ConfigureAwait(false);
        }
    }
}
