# Stand-in for the Skype for Business management shell's Get-CsCertificate: the certificate assigned to a use
# (Type), from the LocalMachine\My store, with an .html report.
[CmdletBinding()]
param(
    [string]$Type = 'Default',
    [string]$Report
)

$thumbprint = (Get-SbaState).AssignedCertificate
$certificate = Get-StoreCertificate | Where-Object { $thumbprint -and $_.Thumbprint -eq $thumbprint }
if (-not $certificate) {
    Write-Error "No certificate is assigned for use '$Type'"
    return
}
$result = [pscustomobject]@{
    Issuer           = $certificate.Issuer
    NotAfter         = $certificate.NotAfter
    NotBefore        = $certificate.NotBefore
    Subject          = $certificate.Subject
    AlternativeNames = [string[]]@($certificate.Extensions | Where-Object { $_ -is [System.Security.Cryptography.X509Certificates.X509SubjectAlternativeNameExtension] } | ForEach-Object { $_.EnumerateDnsNames() })
    Thumbprint       = $certificate.Thumbprint
    Use              = $Type
}
Write-Report $Report "Get-CsCertificate $Type" $result
$result
