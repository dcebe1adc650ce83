/*
 * Sets up the retrying tunnel sender so that every attempt uses request id 0.
 */
using Common.Util;
using Microsoft.Extensions.Logging;

namespace Common.WebSocketTunnel
{
    public sealed class TrouterRequestSender : RequestSender
    {
        public TrouterRequestSender(ILoggerFactory loggerFactory, ITunnelRequestFactory tunnelFactory) : base(loggerFactory, () => 0, tunnelFactory)
        {
        }
    }
}
