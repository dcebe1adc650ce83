/*
 * A single request through the tunnel with a settable Timeout; Send takes a forwarder request id,
 * the target URI and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;

namespace Common.WebSocketTunnel
{
    public interface ITunnelRequest
    {
        TimeSpan Timeout { get; set; }
        Task<TrouterResponse> Send(int forwarderRequestId, Uri uri, TrouterRequest request, CancellationToken cancellationToken);
    }
}
