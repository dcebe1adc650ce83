/*
 * Sets up the retrying tunnel sender so that each send attempt takes its request id from the
 * injected generator's GenerateId result.
 */
using Common.Util;
using Microsoft.Extensions.Logging;

namespace Common.WebSocketTunnel
{
    public sealed class ForwarderRequestSender : RequestSender
    {
        public ForwarderRequestSender(ILoggerFactory loggerFactory, IRequestIdGenerator requestIdGenerator, ITunnelRequestFactory tunnelFactory) : base(loggerFactory, () => requestIdGenerator.GenerateId().Id, tunnelFactory)
        {
        }
    }
}
