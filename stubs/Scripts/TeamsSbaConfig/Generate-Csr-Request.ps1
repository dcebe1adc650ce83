# Stand-in for the Windows host's Generate-Csr-Request: a PKCS#10 certificate signing request (PEM) for a new RSA
# key of the subject.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$Subject
)

$key = [System.Security.Cryptography.RSA]::Create(2048)
$request = [System.Security.Cryptography.X509Certificates.CertificateRequest]::new("CN=$Subject", $key,
    [System.Security.Cryptography.HashAlgorithmName]::SHA256, [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)
$request.CreateSigningRequestPem()
