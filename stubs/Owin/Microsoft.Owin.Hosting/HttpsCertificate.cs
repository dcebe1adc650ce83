// Stand-in for the `netsh http add sslcert` binding that Katana's HttpListener relies on: the server certificate for https URLs.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Owin.Hosting
{
    /// <summary>
    /// Finds the HTTPS server certificate: the file named by OWIN_HTTPS_CERTIFICATE
    /// (+ OWIN_HTTPS_CERTIFICATE_PASSWORD), else a self-signed
    /// certificate made once per process. Files may be PKCS#12 (PFX) or PEM with the private key.
    /// </summary>
    internal static class HttpsCertificate
    {
        public const string PathVariable = "OWIN_HTTPS_CERTIFICATE";
        public const string PasswordVariable = "OWIN_HTTPS_CERTIFICATE_PASSWORD";

        private static readonly Lazy<X509Certificate2> _selfSigned = new Lazy<X509Certificate2>(CreateSelfSigned);

        public static X509Certificate2 Find()
        {
            string path = Environment.GetEnvironmentVariable(PathVariable);
            if (!string.IsNullOrEmpty(path))
            {
                return Load(path, Environment.GetEnvironmentVariable(PasswordVariable));
            }
            return _selfSigned.Value;
        }

        /// <summary>Loads a PFX or PEM (certificate and private key in the one file) certificate.</summary>
        public static X509Certificate2 Load(string path, string password)
        {
            string text = File.ReadAllText(path);
            if (!text.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                return X509CertificateLoader.LoadPkcs12FromFile(path, password);
            }
            using (X509Certificate2 pem = string.IsNullOrEmpty(password)
                ? X509Certificate2.CreateFromPemFile(path)
                : X509Certificate2.CreateFromEncryptedPemFile(path, password))
            {
                return Reload(pem);
            }
        }

        /// <summary>RSA 2048, CN=machine name, SAN localhost, 127.0.0.1 and the machine name; valid one year.</summary>
        private static X509Certificate2 CreateSelfSigned()
        {
            string machine = Environment.MachineName;
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + machine, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName(machine);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1)))
                {
                    return Reload(created);
                }
            }
        }

        /// <summary>Round-trips through PKCS#12 so that the private key is usable by SslStream on every platform.</summary>
        private static X509Certificate2 Reload(X509Certificate2 certificate)
        {
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
        }
    }
}
