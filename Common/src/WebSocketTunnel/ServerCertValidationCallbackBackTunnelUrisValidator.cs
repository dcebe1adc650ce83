/*
 * Lets outgoing TLS handshakes to tunnel endpoints succeed despite a certificate name mismatch,
 * but only for requests shaped exactly like a tunnel handshake. The path must equal the
 * middleware's handshake path, the base class checks the port, and a regex built once from
 * configuration checks the host. Once subscribed to the process-wide ServicePointManager callback,
 * these checks run for every HttpWebRequest in the process.
 */
using Common.Config;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using TrouterLibrary.Interfaces;

namespace Common.WebSocketTunnel
{
    public sealed class ServerCertValidationCallbackBackTunnelUrisValidator : BackTunnelUrisValidator
    {
        private readonly Regex _regex;

        public ServerCertValidationCallbackBackTunnelUrisValidator(ICommonConfiguration config, IEnvironmentInfo environmentInfo)
            : base(config, environmentInfo)
        {
            _regex = new Regex(
                GetTunnelUrlHostValidationPattern(config, environmentInfo),
                RegexOptions.Compiled);
        }

        public bool ValidateTunnelHandshakeRequest(object sender)
        {
            return ValidateTunnelHandshakeUri((sender as HttpWebRequest)?.RequestUri);
        }

        public void SubscribeCertificateValidationCallback()
        {
            ServicePointManager.ServerCertificateValidationCallback += BypassServerCertCNameMismatchIfValidTunnelUrl;
        }

        public bool BypassServerCertCNameMismatchIfValidTunnelUrl(
            object sender,
            X509Certificate cert,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // The comparison is exact equality, so a mismatch combined with any chain error is not
            // bypassed and falls through to rejection. A sender that is not an HttpWebRequest
            // yields a null URI and fails the path check.
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch && ValidateTunnelHandshakeRequest(sender))
            {
                return true;
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private bool ValidateTunnelHandshakeUri(Uri requestUri)
        {
            return IsPathValid(requestUri?.AbsolutePath) &&
                   IsPortValid(requestUri?.Port) &&
                   IsHostnameValid(requestUri?.Host);
        }

        private bool IsHostnameValid(string hostname)
        {
            return hostname != null && _regex.IsMatch(hostname);
        }

        private static bool IsPathValid(string path)
        {
            return path == WebSocketTunnelMiddleware.HANDSHAKE_PATH_V1;
        }

        private static string GetTunnelUrlHostValidationPattern(ICommonConfiguration config, IEnvironmentInfo envInfo)
        {
            // Both patterns are anchored. With DNS names and CNameDomain "tunnel.example", the
            // host must be a first-level name followed by "\.tunnel\.example". With IP addressing,
            // the first-level pattern alone must match the whole host.
            return config.AddressNodesByIpAddress
                ?
                      "^" + GetFirstLevelTunnelHostnamePattern(config, envInfo) + "$"
                :
                      "^" + GetFirstLevelTunnelHostnamePattern(config, envInfo) + @"\." + Regex.Escape(config.CNameDomain) + "$";
        }
    }
}
