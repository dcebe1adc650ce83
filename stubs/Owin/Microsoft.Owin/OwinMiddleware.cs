// Stand-in for Microsoft.Owin.OwinMiddleware (Katana): base class of middleware that works on an IOwinContext.
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>A middleware that handles a request through an <see cref="IOwinContext"/> and may call <see cref="Next"/>.</summary>
    public abstract class OwinMiddleware
    {
        /// <summary>Creates the middleware with the rest of the pipeline.</summary>
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        /// <summary>The rest of the pipeline.</summary>
        protected OwinMiddleware Next { get; }

        /// <summary>Handles a request.</summary>
        public abstract Task Invoke(IOwinContext context);
    }
}
