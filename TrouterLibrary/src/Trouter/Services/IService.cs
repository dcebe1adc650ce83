/*
 * Declares the core service contract: allocation for a host, ccid, user, epid and tenant;
 * forwarding requests upstream and reporting unexpected responses; handshake handling and a
 * combined auth-and-allocate step; and a Start/Stop lifecycle with a version, a stopped flag and
 * the active socket set.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SocketIO.Sockets;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Core;
using TrouterLibrary.Trouter.Model;
using Common.DataStructures;

namespace TrouterLibrary.Trouter.Services
{
    public interface IService
    {
        Task<Allocation> AllocateAsync(string requestHostName, string ccid, string username, string epid,
            string tenantId);
        /// <summary>
        /// requestSource defaults to TrouterRequestSource.TrouterClient when omitted, and the
        /// caller passes in the Stopwatch rather than the method creating one.
        /// </summary>
        Task<UpstreamResponse> Forward(int requestID, string upstreamID, Dictionary<string, string> headers,
            string method, string url, string body, Stopwatch stopwatch, TrouterRequestSource requestSource = TrouterRequestSource.TrouterClient);
        Task SendUnexpectedResponseAsync(string upstreamID, UpstreamResponse response, UnexpectedResponseType type, TrouterRequestHeader trouterRequestHeader);
        Task OnHandshake(ISocketConfig socket, IHandshakeRequest request, IHandshakeResponse response);
        Task<AuthAndAllocateResult> AuthAndAllocate(IHandshakeRequest request);

        string Version { get; }
        void Start();
        Task Stop(bool gradualDisconnect, ServerInitiatedDisconnectReason reason);
        bool Stopped { get; }

        ISocketDictionary ActiveSockets { get; }
    }
}
