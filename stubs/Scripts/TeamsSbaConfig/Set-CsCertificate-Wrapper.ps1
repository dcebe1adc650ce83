# Stand-in for the Skype for Business management shell's Set-CsCertificate: assigns a certificate of the
# LocalMachine\My store to a use (Type), with an .html report.
[CmdletBinding(SupportsShouldProcess)]
param(
    [Parameter(Mandatory)][string]$Thumbprint,
    [string]$Type = 'Default',
    [string]$Report
)

$certificate = Get-StoreCertificate | Where-Object { $_.Thumbprint -eq $Thumbprint }
if (-not $certificate) {
    Write-Error "Certificate '$Thumbprint' is not in the LocalMachine\My store"
    return
}
if ($PSCmdlet.ShouldProcess($Thumbprint, "Assign to $Type")) {
    Update-SbaState { param($state) $state.AssignedCertificate = $certificate.Thumbprint }
}
Write-Report $Report "Set-CsCertificate $Type" ([pscustomobject]@{ Thumbprint = $certificate.Thumbprint; Subject = $certificate.Subject; Use = $Type })
