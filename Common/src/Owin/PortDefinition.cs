/*
 * Holds one port's scheme, number, mTLS flag and certificate. Secure is true only for the exact
 * lowercase text https.
 */
using System.Security.Cryptography.X509Certificates;

namespace Common.Owin
{
    internal sealed class PortDefinition
    {
        public string Protocol { get; set; }

        public bool Secure => Protocol == "https";

        public int Port { get; set; }

        public bool Mtls { get; set; }

        public X509Certificate2 Certificate { get; set; }
    }
}
