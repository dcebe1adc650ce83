using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Http;
using CERTCLILib;
using TeamsSbaConfig.Model.Requests;
using TeamsSbaConfig.Model.Responses;
using TeamsSbaConfig.Util;
using System.IO;

namespace TeamsSbaConfig.Controllers
{
#if !DEBUG
    [Authorize]
#endif
    [RoutePrefix("api/certServices")]
    public class CertificateServicesController : ApiController
    {
        private static readonly Task s_completedTask = Task.FromResult(true);

        static int CR_IN_BASE64HEADER = 0x00000000;
        static int CR_IN_BASE64 = 0x00000001;
        static int CR_IN_BINARY = 0x00000002;
        static int CR_IN_ENCODEANY = 0x000000ff;
        static int CR_OUT_BASE64HEADER = 0 ;
        static int CR_OUT_BASE64 = 0x00000001 ;
        static int CR_OUT_BINARY = 0x00000002 ;
        static int CR_OUT_CHAIN = 0x00000100 ;

        // Disposition Mesages
        static int CR_DISP_INCOMPLETE = 0x00000000 ;
        static int CR_DISP_ERROR = 0x00000001 ;
        static int CR_DISP_DENIED = 0x00000002 ;
        static int CR_DISP_ISSUED = 0x00000003 ;
        static int CR_DISP_ISSUED_OUT_OF_BAND = 0x00000004 ;
        static int CR_DISP_UNDER_SUBMISSION = 0x00000005 ;
        static int CR_DISP_REVOKED = 0x00000006 ;

        [Route("caCert"), HttpPost]
        public Task GetCaCertificate(CaCertificateRequest req)
        {
            CERTCLILib.CCertRequest objCert = new CERTCLILib.CCertRequest();
            var enc = CR_OUT_BASE64HEADER;
            if (req.IncludeChain)
            {
                enc |= CR_OUT_CHAIN;
            }

            var retval = objCert.GetCACertificate(0, req.CA, enc);
            File.WriteAllText(req.OutputFullPath, retval);

            return s_completedTask;
        }

        [Route("csr"), HttpPost]
        public Task<CertificateSignResponse> SignCertificateRequest(CertificateSignRequest req)
        {
            // sign the CSR
            CERTCLILib.CCertRequest objCert = new CERTCLILib.CCertRequest();

            // attributes
            string attributes = "CertificateTemplate:WebServer"; // this is OK for all certificates we sign since we need only enhanced key usage
            if (!string.IsNullOrEmpty(req.Attributes))
            {
                attributes = req.Attributes;
            }

            // submit the request
            var ret = objCert.Submit(CR_IN_BASE64HEADER, req.CSR, attributes, req.CA);
            
            var response = new CertificateSignResponse()
            {
                CertificateSignResult = CertificateSignResult.Unknown,
                ResultDescription = objCert.GetDispositionMessage(),
            };

            if (ret == CR_DISP_ISSUED)
            {
                response.CertificateSignResult = CertificateSignResult.Issued;
                // get the signed certificate

                int enc = CR_OUT_BASE64HEADER;
                if (req.IncludeChain)
                {
                    enc |= CR_OUT_CHAIN;
                }

                var certificate = objCert.GetCertificate(enc);
                
                File.WriteAllText(req.OutputFullPath, certificate);
            }
            else if (ret == CR_DISP_UNDER_SUBMISSION)
            {
                response.CertificateSignResult = CertificateSignResult.UnderSubmission;

                int requestId = objCert.GetRequestId();

                response.PendingRequestId = requestId;
                PendingCertsManager.AddPendingInfo(new CertificatePendingInfoResponse()
                {
                    RequestId = requestId,
                    CA = req.CA,
                });
            }
            else if (Enum.IsDefined(typeof(CertificateSignResult), ret))
            {
                response.CertificateSignResult = (CertificateSignResult)ret;
            }
            
            return Task.FromResult(response);
        }

        [Route("pending"), HttpGet]
        public Task<IEnumerable<CertificatePendingInfoResponse>> GetAllPendingRequests()
        {
            return Task.FromResult(PendingCertsManager.GetAllPendingInfo());
        }

        [Route("pending/{requestId:int}"), HttpGet]
        public Task<CertificatePendingInfoResponse> GetPendingRequests(int requestId)
        {
            // get info for the request 
            CertificatePendingInfoResponse info;
            try
            {
                info = PendingCertsManager.GetPendingInfo(requestId);
            }
            catch (Exception)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                    string.Format("Pending certificate request '{0}' not found", requestId)));
            }

            return Task.FromResult(info);
        }

        [Route("pending/{requestId:int}"), HttpDelete]
        public Task DeletePendingRequest(int requestId)
        {
            PendingCertsManager.DeletePendingInfo(requestId);
            return s_completedTask;
        }

        [Route("pending"), HttpDelete]
        public Task DeleteAllPendingRequests()
        {
            PendingCertsManager.DeleteAllPendingInfo();
            return s_completedTask;
        }

        [Route("pending/{requestId:int}/retrieve"), HttpPost]
        public Task<CertificateSignResponse> RetrievePendingCertificateRequest(int requestId, CertificateRetrieveRequest req)
        {
            // get info for the request 
            CertificatePendingInfoResponse info;
            try
            {
                info = PendingCertsManager.GetPendingInfo(requestId);
            }
            catch (Exception)
            {
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.NotFound,
                    string.Format("Pending certificate request '{0}' not found", requestId)));
            }

            CERTCLILib.CCertRequest objCert = new CERTCLILib.CCertRequest();
            
            int ret = objCert.RetrievePending(info.RequestId, info.CA);

            var response = new CertificateSignResponse()
            {
                CertificateSignResult = CertificateSignResult.Unknown,
                ResultDescription = objCert.GetDispositionMessage(),
            };

            bool deleteMeta = true;
            if (ret == CR_DISP_ISSUED)
            {
                response.CertificateSignResult = CertificateSignResult.Issued;
                int enc = CR_OUT_BASE64HEADER;
                if (req.IncludeChain)
                {
                    enc |= CR_OUT_CHAIN;
                }

                var certificate = objCert.GetCertificate(enc);
                File.WriteAllText(req.OutputFullPath, certificate);
            }
            else if (ret == CR_DISP_UNDER_SUBMISSION)
            {
                response.CertificateSignResult = CertificateSignResult.UnderSubmission;
                response.PendingRequestId = requestId;
                deleteMeta = false;
                PendingCertsManager.AddPendingInfo(new CertificatePendingInfoResponse()
                {
                    RequestId = requestId,
                    CA = info.CA,
                });
            }
            else if (Enum.IsDefined(typeof(CertificateSignResult), ret))
            {
                response.CertificateSignResult = (CertificateSignResult)ret;
            }

            if (deleteMeta)
            {
                PendingCertsManager.DeletePendingInfo(info.RequestId);
            }

            return Task.FromResult(response);
        }
    }
}
