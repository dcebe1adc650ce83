# Stand-in for the Windows host's Import-Certificate-Wrapper: imports a certificate file (.cer, .pem or .pfx without
# password) into the LocalMachine\My store; writes "OK", or what went wrong.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$Path
)

if (-not (Test-Path $Path -PathType Leaf)) {
    "Certificate file '$Path' not found"
    return
}
try {
    $pfx = [System.IO.Path]::GetExtension($Path) -eq '.pfx'
    $certificate = if ($pfx) { [System.Security.Cryptography.X509Certificates.X509CertificateLoader]::LoadPkcs12FromFile($Path, $null) }
                   else { [System.Security.Cryptography.X509Certificates.X509CertificateLoader]::LoadCertificateFromFile($Path) }
} catch {
    "Certificate file '$Path' cannot be read: $($_.Exception.InnerException.Message)"
    return
}
$folder = Get-StoreFolder
New-Item -ItemType Directory -Force $folder | Out-Null
Copy-Item $Path (Join-Path $folder "$($certificate.Thumbprint)$(if ($pfx) { '.pfx' } else { '.cer' })")
'OK'
