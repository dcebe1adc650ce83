/*
 * OWIN middleware that hands each request to the forwarder's request processor first. The rest of
 * the pipeline runs only when the processor returns false, so a request it handles stops here.
 */
using System;
using System.Threading.Tasks;
using Common.DataStructures;
using Microsoft.Extensions.Logging;
using Microsoft.Owin;

namespace TrouterLibrary.Forwarder
{
    public class ForwarderMiddleware : OwinMiddleware
    {
        private readonly IForwarderRequestProcessor _requestProcessor;

        public ForwarderMiddleware(OwinMiddleware next, IForwarderRequestProcessor requestProcessor) : base(next)
        {
            _requestProcessor = requestProcessor;
        }

        public override async Task Invoke(IOwinContext context)
        {
            // Apply our logic.
            if (!await this._requestProcessor.Process(context).ConfigureAwait(false))
            {
                // It wasn't intended for us, so continue up the pipeline.
                await this.Next.Invoke(context).ConfigureAwait(false);
            }
        }
    }
}
