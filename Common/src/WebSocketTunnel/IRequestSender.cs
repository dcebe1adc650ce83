/*
 * Sends one request straight to a target URI and returns the response context; if no cancellation
 * token is given, it is CancellationToken.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.DataStructures;

namespace Common.WebSocketTunnel
{
    public interface IRequestSender
    {
        Task<TrouterResponseContext> SendDirectlyAsync(Uri targetUri, TrouterRequestContext request, RequestParameters reqParams, CancellationToken cancellationToken = default);
    }
}
