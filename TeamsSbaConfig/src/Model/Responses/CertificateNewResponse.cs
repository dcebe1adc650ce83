/*
 * Holds a request status, a thumbprint and an Assigned flag, and RequestId is nullable so a result
 * can carry no request number.
 */
namespace TeamsSbaConfig.Model.Responses
{
    public class CertificateNewResponse
    {  
        public string RequestStatus { get; set; } 
        public string Thumbprint { get; set; }
        public int? RequestId { get; set; } 
        public bool Assigned { get; set; }
    }
}
