/*
 * Describes a certificate by issuer, subject, thumbprint and use strings, gives its validity range
 * from NotBefore to NotAfter, and keeps a mutable list of alternative names.
 */
using System;
using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Responses
{
    public class GetCertificateResponse
    {
        public string Issuer { get; set; }
        public DateTime NotAfter { get; set; }
        public DateTime NotBefore { get; set; }
        public string Subject { get; set; }
        public IList<string> AlternativeNames { get; set; }
        public string Thumbprint { get; set; }
        public string Use { get; set; }
    }
}
