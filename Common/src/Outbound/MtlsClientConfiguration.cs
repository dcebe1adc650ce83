using System;
using System.Security.Cryptography.X509Certificates;

namespace Common.Outbound
{
    /// <summary>
    /// Mutual TLS Client configuration.
    /// </summary>
    public class MtlsClientConfiguration
    {
        /// <summary>
        /// The certificate to use with Mtls.
        /// </summary>
        public X509Certificate2 MtlsCertificate { get; set; }

        /// <summary>
        /// Wait and Retry configuration for the policy.
        /// </summary>
        public WaitAndRetryConfiguration WaitAndRetryConfiguration { get; set; }

        /// <summary>
        /// Circuit breaker configuration for the policy.
        /// </summary>
        public CircuitBreakerConfiguration CircuitBreakerConfiguration { get; set; }

        /// <summary>
        /// Timeout for each request send
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// If true, the client will automatically follow 30X status codes (up to 50 redirects).
        /// This is versus manually following them through using the "Location" header
        /// </summary>
        public bool AllowAutoRedirect { get; set; } = true;
    }
}
