/*
 * Describes one certificate with strings for thumbprint, friendly name, issuer, subject and SAN,
 * and gives its validity window as NotBefore and NotAfter.
 */
using System;

namespace TeamsSbaConfig.Model.Responses
{
    public class CertificateStoreDetailsResponse
    {
        public string Thumbprint { get; set; }
        public string FriendlyName { get; set; }
        public string IssuedBy { get; set; }
        public string Subject { get; set; }
        public string San { get; set; }        
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
    }
}
