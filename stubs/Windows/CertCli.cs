// Stand-in for CERTCLILib (certcli.dll, the certification authority client of Windows: CCertConfig enumerates the
// authorities, CCertRequest submits requests to one and retrieves certificates), with a small certification
// authority behind it. The authorities are the folders <state>/certsrv/<CA name>/: ca.pfx is the authority's own
// certificate and key (an authority named after this computer is made at the first use when there is none),
// ca.json its policy ({ "PendRequests": true } takes requests under submission instead of issuing them), and
// requests/<id>.json each request it received (RequestId, Request, Attributes, Disposition, Certificate). A pending
// request is issued when its Disposition is set to "Issued" (what the authority's administrator does), and signed
// when it is retrieved. Certificates are signed with .NET's CertificateRequest.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WindowsHost;

namespace CERTCLILib
{
    /// <summary>The configured certification authorities, enumerated from Reset.</summary>
    [ComImport, Guid("372FCE34-4324-11D0-8810-00A0C903B83C"), CoClass(typeof(CCertConfigClass))]
    public interface CCertConfig
    {
        /// <summary>Goes back to the Index-th authority; returns how many there are.</summary>
        int Reset(int Index);

        /// <summary>Moves to the next authority; -1 after the last.</summary>
        int Next();

        /// <summary>The current authority as "host\CA name".</summary>
        string GetConfig(int Flags);
    }

    /// <summary>Requests to an authority named by its configuration string ("host\CA name").</summary>
    [ComImport, Guid("014E4840-5523-11D0-8812-00A0C903B83C"), CoClass(typeof(CCertRequestClass))]
    public interface CCertRequest
    {
        /// <summary>Submits a PKCS#10 request (PEM or base64); the disposition (3 issued, 5 under submission, 2 denied, 1 error).</summary>
        int Submit(int Flags, string strRequest, string strAttributes, string strConfig);

        /// <summary>Asks again for a request taken under submission; the disposition.</summary>
        int RetrievePending(int RequestId, string strConfig);

        int GetRequestId();

        string GetDispositionMessage();

        /// <summary>The certificate issued by the last Submit or RetrievePending (0: PEM, 1: base64, 0x100: the PKCS#7 chain).</summary>
        string GetCertificate(int Flags);

        /// <summary>The authority's own certificate.</summary>
        string GetCACertificate(int fExchangeCertificate, string strConfig, int Flags);
    }

    public class CCertConfigClass : CCertConfig
    {
        private string[] _configs = new string[0];
        private int _index = -1;

        public int Reset(int Index)
        {
            _configs = CertificateAuthority.All().Select(ca => ca.Config).ToArray();
            _index = Index - 1;
            return _configs.Length;
        }

        public int Next()
        {
            _index++;
            return _index < _configs.Length ? _index : -1;
        }

        public string GetConfig(int Flags)
        {
            if (_index < 0 || _index >= _configs.Length)
            {
                throw new COMException("No more data is available.");
            }
            return _configs[_index];
        }
    }

    public class CCertRequestClass : CCertRequest
    {
        private const int Error = 1, Denied = 2, Issued = 3, UnderSubmission = 5;
        private const int OutBase64 = 0x1, OutChain = 0x100;

        private CertificateAuthority _authority;
        private AuthorityRequest _request;

        public int Submit(int Flags, string strRequest, string strAttributes, string strConfig)
        {
            _authority = CertificateAuthority.Find(strConfig);
            _request = _authority.Receive(strRequest, strAttributes);
            return Disposition();
        }

        public int RetrievePending(int RequestId, string strConfig)
        {
            _authority = CertificateAuthority.Find(strConfig);
            _request = _authority.Retrieve(RequestId);
            return Disposition();
        }

        public int GetRequestId()
        {
            return _request?.RequestId ?? 0;
        }

        public string GetDispositionMessage()
        {
            switch (_request == null ? Error : Disposition())
            {
                case Issued: return "Issued";
                case UnderSubmission: return "Taken Under Submission";
                case Denied: return "Denied by Policy Module";
                default: return "Error: " + (_request?.Message ?? "no request");
            }
        }

        public string GetCertificate(int Flags)
        {
            if (_request?.Certificate == null)
            {
                throw new COMException("The certificate has not been issued.");
            }
            using (X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(_request.Certificate)))
            {
                return Format(certificate, _authority, Flags);
            }
        }

        public string GetCACertificate(int fExchangeCertificate, string strConfig, int Flags)
        {
            CertificateAuthority authority = CertificateAuthority.Find(strConfig);
            using (X509Certificate2 certificate = authority.LoadCertificate())
            {
                return Format(certificate, authority, Flags);
            }
        }

        private int Disposition()
        {
            switch (_request.Disposition)
            {
                case "Issued": return Issued;
                case "Pending": return UnderSubmission;
                case "Denied": return Denied;
                default: return Error;
            }
        }

        /// <summary>PEM (0) or bare base64 (1) of the certificate, or of the PKCS#7 chain with the authority's certificate.</summary>
        private static string Format(X509Certificate2 certificate, CertificateAuthority authority, int flags)
        {
            string label = "CERTIFICATE";
            byte[] data = certificate.RawData;
            if ((flags & OutChain) != 0)
            {
                using (X509Certificate2 caCertificate = authority.LoadCertificate())
                {
                    var chain = new X509Certificate2Collection { X509CertificateLoader.LoadCertificate(certificate.RawData) };
                    if (!caCertificate.RawData.SequenceEqual(certificate.RawData))
                    {
                        chain.Add(X509CertificateLoader.LoadCertificate(caCertificate.RawData));
                    }
                    data = chain.Export(X509ContentType.Pkcs7);
                    label = "PKCS7";
                }
            }
            string base64 = Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks);
            return (flags & OutBase64) != 0 ? base64 + "\r\n" : $"-----BEGIN {label}-----\r\n{base64}\r\n-----END {label}-----\r\n";
        }
    }

    internal sealed class AuthorityRequest
    {
        public int RequestId { get; set; }
        public string Request { get; set; }
        public string Attributes { get; set; }
        /// <summary>Pending, Issued, Denied or Error.</summary>
        public string Disposition { get; set; }
        public string Message { get; set; }
        /// <summary>The issued certificate, base64 DER.</summary>
        public string Certificate { get; set; }
    }

    internal sealed class AuthorityPolicy
    {
        public bool PendRequests { get; set; }
    }

    /// <summary>A certification authority of the state folder.</summary>
    internal sealed class CertificateAuthority
    {
        private readonly string _folder;

        private CertificateAuthority(string folder)
        {
            _folder = folder;
        }

        public string Name
        {
            get { return Path.GetFileName(_folder); }
        }

        /// <summary>The configuration string: "host\CA name".</summary>
        public string Config
        {
            get { return Environment.MachineName + "\\" + Name; }
        }

        public static List<CertificateAuthority> All()
        {
            string root = HostState.PathOf("certsrv");
            lock (HostState.Lock)
            {
                if (!Directory.Exists(root) || Directory.GetDirectories(root).Length == 0)
                {
                    Create(Path.Combine(root, Environment.MachineName + "-CA"));
                }
            }
            return Directory.GetDirectories(root).OrderBy(folder => folder, StringComparer.Ordinal).Select(folder => new CertificateAuthority(folder)).ToList();
        }

        /// <exception cref="COMException">The configuration names no authority this computer reaches.</exception>
        public static CertificateAuthority Find(string config)
        {
            string[] parts = (config ?? "").Split('\\');
            string host = parts[0];
            bool local = parts.Length == 2 && (host == "." || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Split('.')[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            CertificateAuthority authority = local ? All().FirstOrDefault(ca => ca.Name.Equals(parts[1], StringComparison.OrdinalIgnoreCase)) : null;
            if (authority == null)
            {
                throw new COMException($"CCertRequest::Submit: The RPC server is unavailable. 0x800706ba ({config})");
            }
            return authority;
        }

        public X509Certificate2 LoadCertificate()
        {
            return X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(_folder, "ca.pfx"), null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>Takes a request: a request it can't read is an error; it is issued at once unless the policy pends requests.</summary>
        public AuthorityRequest Receive(string request, string attributes)
        {
            lock (HostState.Lock)
            {
                string folder = Path.Combine(_folder, "requests");
                Directory.CreateDirectory(folder);
                int id = Directory.GetFiles(folder, "*.json").Select(file => int.TryParse(Path.GetFileNameWithoutExtension(file), out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
                var received = new AuthorityRequest { RequestId = id, Request = request, Attributes = attributes, Disposition = "Pending" };
                try
                {
                    Load(request);
                    if (!HostState.ReadJson<AuthorityPolicy>(Path.Combine(_folder, "ca.json")).PendRequests)
                    {
                        Issue(received);
                    }
                }
                catch (CryptographicException e)
                {
                    received.Disposition = "Error";
                    received.Message = e.Message;
                }
                Save(received);
                return received;
            }
        }

        /// <summary>The request; an approved one (Disposition set to Issued) is signed now.</summary>
        public AuthorityRequest Retrieve(int requestId)
        {
            lock (HostState.Lock)
            {
                string file = Path.Combine(_folder, "requests", requestId + ".json");
                if (!File.Exists(file))
                {
                    throw new COMException($"CCertRequest::RetrievePending: The parameter is incorrect. 0x80070057 (request {requestId})");
                }
                AuthorityRequest request = HostState.ReadJson<AuthorityRequest>(file);
                if (request.Disposition == "Issued" && request.Certificate == null)
                {
                    Issue(request);
                    Save(request);
                }
                return request;
            }
        }

        private void Issue(AuthorityRequest request)
        {
            CertificateRequest csr = Load(request.Request);
            if (!csr.CertificateExtensions.Any(e => e is X509EnhancedKeyUsageExtension))
            {
                // The WebServer template: server authentication.
                csr.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            }
            csr.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            using (X509Certificate2 issuer = LoadCertificate())
            {
                DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
                DateTimeOffset notAfter = DateTimeOffset.UtcNow.AddYears(2) < issuer.NotAfter ? DateTimeOffset.UtcNow.AddYears(2) : issuer.NotAfter;
                byte[] serial = BitConverter.GetBytes(request.RequestId).Reverse().Concat(RandomNumberGenerator.GetBytes(8)).ToArray();
                using (X509Certificate2 issued = csr.Create(issuer, notBefore, notAfter, serial))
                {
                    request.Certificate = Convert.ToBase64String(issued.RawData);
                    request.Disposition = "Issued";
                }
            }
        }

        private void Save(AuthorityRequest request)
        {
            HostState.WriteJson(Path.Combine(_folder, "requests", request.RequestId + ".json"), request);
        }

        /// <summary>A PKCS#10 request in PEM or base64, with the extensions it asks for.</summary>
        private static CertificateRequest Load(string request)
        {
            string base64 = string.Concat((request ?? "").Split('\n').Select(line => line.Trim()).Where(line => !line.StartsWith("-----")));
            byte[] der;
            try
            {
                der = Convert.FromBase64String(base64);
            }
            catch (FormatException e)
            {
                throw new CryptographicException("The request is not in base64: " + e.Message);
            }
            return CertificateRequest.LoadSigningRequest(der, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
        }

        /// <summary>A root authority for CN=&lt;name&gt; with a 10-year certificate.</summary>
        private static void Create(string folder)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + Path.GetFileName(folder), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(10)))
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(Path.Combine(folder, "ca.pfx"), certificate.Export(X509ContentType.Pfx));
                }
            }
        }
    }
}
