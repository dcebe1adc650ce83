/*
 * Request bodies for replacing a certificate whitelist and for changing a Windows service's
 * status.
 */
using System.Collections.Generic;

namespace RestModel.Model
{
    public class SetCertWhiteListRequest
    {
        public List<string> CertList { get; set; }
    }

    public class SetWindowsServiceStatusRequest
    {
        public string Service { get; set; }
        public bool StartService { get; set; }
    }
}
