# Stand-in for the Skype for Business management shell's Remove-CsCertificate: removes the certificate assignment of
# a use (Type), with an .html report; the certificate stays in the store.
[CmdletBinding(SupportsShouldProcess)]
param(
    [string]$Type = 'Default',
    [string]$Report,
    [switch]$Force
)

$thumbprint = (Get-SbaState).AssignedCertificate
if (-not $thumbprint) {
    Write-Error "No certificate is assigned for use '$Type'"
    return
}
if ($Force -or $PSCmdlet.ShouldProcess($thumbprint, "Remove assignment of $Type")) {
    Update-SbaState { param($state) $state.AssignedCertificate = $null }
}
Write-Report $Report "Remove-CsCertificate $Type" ([pscustomobject]@{ Thumbprint = $thumbprint; Use = $Type })
