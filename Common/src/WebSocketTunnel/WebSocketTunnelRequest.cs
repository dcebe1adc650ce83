/*
 * Sends a request to a remote node through a client tunnel, under a deadline. Each call spreads
 * requests over Lanes parallel tunnels by request id and builds the TunnelTarget for the URI's
 * endpoint and lane. It then hands the target to the shared connection manager with a token that
 * fires on the caller's cancellation or after Timeout.
 */
using Common.DataStructures;
using Common.Timeouts;
using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Common.WebSocketTunnel
{
    public sealed class WebSocketTunnelRequest : ITunnelRequest
    {
        private readonly ILoggerFactory _loggerFactory;

        public WebSocketTunnelRequest(ILoggerFactory loggerFactory, X509Certificate2 clientMtlsCertificate, int tunnelLanes)
        {
            _loggerFactory = loggerFactory;
            HandshakeHeaders = new WebHeaderCollection();
            ClientCertificates = new X509CertificateCollection();
            ClientCertificates.Add(clientMtlsCertificate);
            Timeout = TimeSpan.FromSeconds(20);
            Lanes = tunnelLanes;
        }

        public TimeSpan Timeout { get; set; }
        public int Lanes { get; }
        public WebHeaderCollection HandshakeHeaders { get; }
        public X509CertificateCollection ClientCertificates { get; }

        /// <summary>
        /// Static, so one instance schedules the deadlines of every call from every instance.
        /// </summary>
        private static readonly CancellationMassTimer _cancellationMassTimer = new CancellationMassTimer();

        [NotNull]
        public async Task<TrouterResponse> Send(int forwarderRequestId, [NotNull] Uri uri, [NotNull] TrouterRequest request, CancellationToken cancellationToken)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var timer = _cancellationMassTimer.Schedule(cts, Timeout);
                try
                {
                    // Example: id 7 with 3 lanes goes to lane 1. Lanes must be positive, since
                    // zero throws DivideByZeroException, and a negative id gives a negative lane.
                    var lane = forwarderRequestId % Lanes;
                    var target = new TunnelTarget(uri.Scheme, uri.Host, uri.Port, lane, HandshakeHeaders, ClientCertificates);
                    return await ClientTunnelConnectionManager.Manager.SendAsync(target, forwarderRequestId, request, _loggerFactory, cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // The deadline is cancelled in finally, before the using block disposes its
                    // token source, whether the send succeeds, fails or times out.
                    _cancellationMassTimer.Cancel(timer);
                }
            }
        }
    }
}
