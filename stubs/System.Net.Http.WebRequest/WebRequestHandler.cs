// Stand-in for System.Net.Http.WebRequestHandler (.NET Framework): an HttpClientHandler whose
// server certificate check takes the RemoteCertificateValidationCallback form.

using System.Net.Security;

namespace System.Net.Http
{
    public class WebRequestHandler : HttpClientHandler
    {
        private RemoteCertificateValidationCallback _serverCertificateValidationCallback;

        public RemoteCertificateValidationCallback ServerCertificateValidationCallback
        {
            get
            {
                return _serverCertificateValidationCallback;
            }
            set
            {
                _serverCertificateValidationCallback = value;
                ServerCertificateCustomValidationCallback = value == null
                    ? null
                    : (request, certificate, chain, errors) => value(request, certificate, chain, errors);
            }
        }
    }
}
