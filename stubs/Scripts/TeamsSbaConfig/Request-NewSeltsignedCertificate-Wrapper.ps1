# Stand-in for the Windows host's Request-NewSeltsignedCertificate-Wrapper: a new self-signed certificate for the
# subject in the given store; writes its thumbprint.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$Subject,
    [int]$YearsTillExpired = 1,
    [string]$CertStoreLocation = 'Cert:\LocalMachine\My'
)

(New-StoreCertificate $Subject @() $YearsTillExpired $CertStoreLocation).Thumbprint
