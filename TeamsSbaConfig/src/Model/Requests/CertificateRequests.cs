using System.Collections.Generic;

namespace TeamsSbaConfig.Model.Requests
{
    /// <summary>
    /// New certificate for the SBA from the certification authority CA, for the computer and the
    /// extra domains.
    /// </summary>
    public class CertificateRequest : HtmlReportRequest
    {
        public string CA { get; set; }
        public string[] ExtraDomains { get; set; }
    }

    public class CertificateSelfSignedRequest
    {
        public string Subject { get; set; }
        public int YearsTillExpired { get; set; }
        public string CertStoreLocation { get; set; }
    }

    public class GenerateCsrRequest
    {
        public string Subject { get; set; }
    }

    public class CertificateProcessPendingRequest : HtmlReportRequest
    {
    }

    public class CertificateImportRequest
    {
        public string Path { get; set; }
    }

    public class CertificateAssignRequest : HtmlReportRequest
    {
        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// The certificates in use on this computer, sent to OVOC.
    /// </summary>
    public class CertWhiteListRequest
    {
        public string AgentFQDN { get; set; }
        public List<string> CertList { get; set; }
    }

    /// <summary>
    /// Where the certificate the certification authority returns is written.
    /// </summary>
    public class CertificateSignRequestBase
    {
        public string OutputFullPath { get; set; }
        public bool IncludeChain { get; set; }
    }

    public class CertificateSignRequest : CertificateSignRequestBase
    {
        public string CSR { get; set; }
        public string CA { get; set; }
        public string Attributes { get; set; }
    }

    public class CertificateRetrieveRequest : CertificateSignRequestBase
    {
    }

    public class CaCertificateRequest : CertificateSignRequestBase
    {
        public string CA { get; set; }
    }
}
