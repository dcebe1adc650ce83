/*
 * Identifies one tunnel by scheme, host, port and lane, and carries the headers and client
 * certificates used to open it.
 */
using JetBrains.Annotations;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Common.WebSocketTunnel
{
    /// <remarks>Target of a tunnel.</remarks>
    public sealed class TunnelTarget : IEquatable<TunnelTarget>
    {
        public readonly string Scheme;
        public readonly string Host;
        public readonly int Port;
        public readonly int Lane;
        public readonly WebHeaderCollection Headers;
        public readonly X509CertificateCollection ClientCertificates;
        private readonly string _lookupKey;

        [NotNull]
        public static string Path => WebSocketTunnelMiddleware.HANDSHAKE_PATH_V1;

        public TunnelTarget(string scheme, string host, int port, int lane, WebHeaderCollection headers, X509CertificateCollection clientCertificates)
        {
            Scheme = scheme;
            Host = host;
            Port = port;
            Lane = lane;
            Headers = headers;
            ClientCertificates = clientCertificates;
            // Equality, hashing and ToString all use this key, for example "https:node1:443:2".
            // Headers and ClientCertificates are ignored, so targets that differ only in those
            // compare equal.
            _lookupKey = scheme + ":" + host + ":" + port + ":" + lane;
        }

        public override int GetHashCode() => _lookupKey.GetHashCode();

        public override string ToString() => _lookupKey;

        public override bool Equals(object obj) => obj is TunnelTarget t && Equals(t);

        /// <summary>
        /// A null other gives a null key, which never equals this instance's non-null key, so the
        /// result is false.
        /// </summary>
        public bool Equals(TunnelTarget other) => other?._lookupKey == _lookupKey;
    }
}
