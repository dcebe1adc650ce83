using System.Collections.Generic;
using System.Linq;
using NLog;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.Monitor;
using TeamsSbaConfig.PowerShellHosting;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Http;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509Store = System.Security.Cryptography.X509Certificates.X509Store;
using CERTCLILib;
using System.Net.Http;

namespace TeamsSbaConfig.Controllers
{
    /// <summary>
    /// Controller that manages certificates by calling PowerShell code through the provided REST API.
    /// </summary>
#if !DEBUG
    [Authorize]
#endif
    [RoutePrefix("api/certLocal")]
    public class CertificatesController : PowerShellController
    {
        static Logger log = LogManager.GetCurrentClassLogger();

        public CertificatesController(PowerShellHostSettings settings) : base(settings)
        {
        }


        /// <summary>
        /// Gets information about certificate.
        /// </summary>        
        /// <returns></returns>
        [HttpPost, Route("get")]
        public Task<ScriptSingleResponseWithReport<GetCertificateResponse>> GetCertificate(Model.Requests.HtmlReportRequest reportReq)
        {
            var parameters = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"Report", reportReq.Report },
                {"Type", "Default"},
            };

            return this.GetScriptSingleResponseWithReport<GetCertificateResponse>(@".\Get-CsCertificate-Wrapper.ps1", reportReq.Report, parameters);

        }

        /// <summary>
        /// Returns the list of configured CAs
        /// </summary>
        /// <returns>Task of CertificateAuthoritiesResponse</returns>
        [Route("ca")]
        public Task<CertificateAuthoritiesResponse> GetCertificateAuthorities()
        {
            CERTCLILib.CCertConfig objCertConfig = new CERTCLILib.CCertConfig();
            int iConfig = objCertConfig.Reset(0);

            if (iConfig <= 0)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.InternalServerError, "No certificate authorities found"));
            }

            log.Info("{0} certificate authorities found", iConfig);

            var retList = new List<string>(iConfig);

            for (int i = 0; i < iConfig; i++)
            {
                string strConfig;
                objCertConfig.Next();

                strConfig = objCertConfig.GetConfig(0);
                log.Info("Got CA: '{0}'", strConfig);
                retList.Add(strConfig);
            }

            var retVal = new CertificateAuthoritiesResponse() {CaArray = retList.ToArray()};

            return Task.FromResult(retVal);
        }

        /// <summary>
        /// Returns the list of sip domains.
        /// </summary>        
        /// <returns></returns>
        [HttpGet, Route("sipDomains")]
        public Task<ScriptMultiResponse<SipDomainsResponse>> GetSipDomains()
        {
            return this.GetScriptMultiResponse<SipDomainsResponse>(@"Get-CsSipDomain-Wrapper.ps1", null);
        }

        /// <summary>
        /// Execute Request-CsCertificate cmdlet.
        /// </summary>
        /// <param name="certReq">CertificateRequest object with request parameters.</param>
        /// <returns></returns>
        [HttpPost, Route("new")]
        public Task<ScriptSingleResponseWithReport<CertificateNewResponse>> RequestNewCertificate(Model.Requests.CertificateRequest certReq)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(certReq, parameters);
            parameters.Add("Verbose", true);
            parameters.Add("New", true);
            parameters.Add("Type", "Default");

            // extra domains need special processing due to its string[] type.
            if (certReq.ExtraDomains != null)
            {
                parameters.Remove("ExtraDomains");
                parameters.Add("DomainName",
                    string.Join(",", certReq.ExtraDomains));
            }

            return this.GetScriptSingleResponseWithReport<CertificateNewResponse>(@".\Request-CsCertificate-Wrapper.ps1", certReq.Report, parameters);

        }

        /// <summary>
        /// Requests new self-signed certificate.
        /// </summary>
        /// <param name="req">CertificateSelfSignedRequest with parameters.</param>        
        /// <returns>Task with response</returns>
        [HttpPost, Route("selfSign")]
        public Task<ScriptResponsePrimitiveOrString<string>> RequestSelfSignCertificate([FromBody]Model.Requests.CertificateSelfSignedRequest req)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(req, parameters);            

            return this.GetScriptPrimitiveOrString<string>(@".\Request-NewSeltsignedCertificate-Wrapper.ps1", parameters);
        }

        /// <summary>
        /// Generates CSR for CA to sign.
        /// </summary>
        /// <param name="req">Object with required parameters.</param>
        /// <returns>Task with PowerShell response</returns>
        [HttpPost, Route("generateCsr")]
        public Task<ScriptResponsePrimitiveOrString<string>> GenerateCsr([FromBody]Model.Requests.GenerateCsrRequest req)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(req, parameters);

            return this.GetScriptPrimitiveOrString<string>(@".\Generate-Csr-Request.ps1", parameters);
        }

        /// <summary>
        /// Retrieves the list of pending certificate requests.
        /// </summary>        
        /// <returns></returns>
        [HttpPost, Route("pending/list")]
        public Task<ScriptMultiResponseWithReport<CertificatePendingInfoResponse>> ListPendingRequests(Model.Requests.HtmlReportRequest reportReq)
        {
            var parameters = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"Report", reportReq.Report},
                {"List", true},                
            };

            return this.GetScriptMultiResponseWithReport<CertificatePendingInfoResponse>(@".\Request-CsCertificate-Wrapper.ps1", reportReq.Report, parameters);
        }

        /// <summary>
        /// Clears all pending certificate requests.
        /// </summary>        
        /// <returns></returns>
        [HttpPost, Route("pending/clear")]
        public Task<ScriptResponseNoResultWithReport> ClearAllPendingRequests(Model.Requests.HtmlReportRequest reportReq)
        {
            return ClearPendingRequestInternal(reportReq);
        }

        /// <summary>
        /// Clears pending certificate request.
        /// </summary>
        /// <param name="reportReq">HtmlReportRequest with parameters.</param>
        /// <param name="requestId">Pending request ID as provided by CA.</param>
        /// <returns></returns>
        [HttpPost, Route("pending/clear/{requestId:int}")]
        public Task<ScriptResponseNoResultWithReport> ClearPendingRequest(Model.Requests.HtmlReportRequest reportReq, int requestId)
        {
            return ClearPendingRequestInternal(reportReq);
        }

        private Task<ScriptResponseNoResultWithReport> ClearPendingRequestInternal(Model.Requests.HtmlReportRequest reportReq)
        {
            var parameters = new Dictionary<string, object>
            {
                {"Verbose", true},
                {"Report", reportReq.Report },
                {"Clear", true},
            };

            return GetScriptResponseNoResultWithReport(@".\Request-CsCertificate-Wrapper.ps1", reportReq.Report, parameters);
        }

        /// <summary>
        /// Proccess returned prending request and imports certificate to local cert store if returned from CA.
        /// </summary>
        /// <param name="req">Request with parameters.</param>
        /// <returns></returns>
        [HttpPost, Route("pending/process")]
        public Task<ScriptSingleResponseWithReport<CertificateNewResponse>> ProcessPendingRequest(Model.Requests.CertificateProcessPendingRequest req)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(req, parameters);
            parameters.Add("Retrieve", true);
            parameters.Add("Verbose", true);

            return this.GetScriptSingleResponseWithReport<CertificateNewResponse>(@".\Request-CsCertificate-Wrapper.ps1",
                req.Report,
                parameters);

        }


        /// <summary>
        /// Returns the list of certificates in machine personal store.
        /// </summary>        
        /// <returns></returns>
        [HttpGet, Route("localStore")]
        public Task<IEnumerable<CertificateStoreDetailsResponse>> GetLocalStoreCertificates()
        {
            // Only certificates whose simple name is this machine's FQDN are listed.
            IPHostEntry host = Dns.GetHostEntry("localhost");
            if (host == null || string.IsNullOrEmpty(host.HostName))
            {
                throw new System.InvalidOperationException("Error getting my FQDN");
            }
            string myFQDN = host.HostName;
            
            List<CertificateStoreDetailsResponse> retList = new List<CertificateStoreDetailsResponse>();
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Only certificates whose simple name is this machine's FQDN are listed.
                    string simpleName = cert.GetNameInfo(X509NameType.SimpleName, false);
                    if (myFQDN.Equals(simpleName, StringComparison.OrdinalIgnoreCase))
                    {
                        CertificateStoreDetailsResponse det = new CertificateStoreDetailsResponse()
                        {
                            Thumbprint = cert.Thumbprint,
                            Subject = cert.Subject,
                            FriendlyName = cert.FriendlyName,
                            IssuedBy = cert.Issuer,
                            NotBefore = cert.NotBefore,
                            NotAfter = cert.NotAfter,
                        };
                        retList.Add(det);
                    }
                }
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }            

            return Task.FromResult<IEnumerable<CertificateStoreDetailsResponse>>(retList);
        }

        [HttpGet, Route("localAllStore")]
        public Task<IEnumerable<CertificateStoreDetailsResponse>> GetLocalAllStoreCertificates()
        {            
            List<CertificateStoreDetailsResponse> retList = new List<CertificateStoreDetailsResponse>();
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);

                foreach (X509Certificate2 cert in store.Certificates)
                {                    
                    CertificateStoreDetailsResponse det = new CertificateStoreDetailsResponse()
                    {
                        Thumbprint = cert.Thumbprint,
                        Subject = cert.Subject,
                        San = GetSujectAlternativeName(cert),
                        FriendlyName = cert.FriendlyName,
                        IssuedBy = cert.Issuer,
                        NotBefore = cert.NotBefore,
                        NotAfter = cert.NotAfter,
                    };
                    retList.Add(det);
                }
            }
            finally
            {
                if (store != null)
                {
                    store.Close();
                }
            }

            return Task.FromResult<IEnumerable<CertificateStoreDetailsResponse>>(retList);
        }

        private static string GetSujectAlternativeName(X509Certificate2 cert)
        {
            return cert.Extensions.Cast<X509Extension>()
                .Where(n => n.Oid.Value == "2.5.29.17")
                .Select(n => new AsnEncodedData(n.Oid, n.RawData))
                .Select(n => n.Format(true)).FirstOrDefault();
        }

        /// <summary>
        /// Imports certificate from location.
        /// </summary>
        /// <param name="importReq">CertificateImportRequest with location.</param>
        /// <returns></returns>
        [HttpPost, Route("import")]
        public Task<ScriptResponseNoResult> ImportCertificate(Model.Requests.CertificateImportRequest importReq)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(importReq, parameters);

            var resp =
                GetScriptPrimitiveOrString<string>(@".\Import-Certificate-Wrapper.ps1", parameters).Result;
            // create the response
            var finalResponse = new ScriptResponseNoResult();

            if (resp.Result != "OK")
            {
                log.Error("ImportCertificate {0} failed: {1}", importReq.Path, resp.Result);
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.ServiceUnavailable, resp.Result));
            }

            AlarmsManager.Instance.SendInuseCertListToOvocAgent(null, null);

            return Task.FromResult(finalResponse);
        }

        /// <summary>
        /// Assigns certificate to Lync component for particular SipDomain.
        /// </summary>
        /// <param name="assignReq">CertificateAssignRequest with parameters.</param>
        /// <returns></returns>
        [HttpPost, Route("assign")]
        public Task<ScriptResponseNoResultWithReport> AssignCertificate(Model.Requests.CertificateAssignRequest assignReq)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(assignReq, parameters);
            parameters.Add("Verbose", true);
            parameters.Add("Type", "Default");
            parameters.Add("Confirm", false);

            return GetScriptResponseNoResultWithReport(@".\Set-CsCertificate-Wrapper.ps1",
                assignReq.Report, parameters);
        }

        /// <summary>
        /// Removes certificate(s) by Thumbprint.
        /// </summary>
        /// <param name="req">HtmlReportRequest object.</param>
        /// <returns></returns>
        [HttpPost, Route("remove")]
        public Task<ScriptResponseNoResultWithReport> RemoveCertificate(Model.Requests.HtmlReportRequest req)
        {
            var parameters = new Dictionary<string, object>();
            PowerShellHost.MapRequestToPsParams(req, parameters);
            parameters.Add("Verbose", true);
            parameters.Add("Type", "Default");
            parameters.Add("Confirm", false);
            parameters.Add("Force", true);

            return GetScriptResponseNoResultWithReport(@".\Remove-CsCertificate-Wrapper.ps1",
                req.Report, parameters);
        }
    }
}
