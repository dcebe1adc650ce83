# Stand-in for the Skype for Business management shell's Install-CsDatabase: installs the local databases of a type
# (lyss or registrar), with an .html report.
[CmdletBinding(SupportsShouldProcess)]
param(
    [Parameter(Mandatory)][ValidateSet('lyss', 'registrar')][string]$DatabaseType,
    [string]$Report
)

if ($PSCmdlet.ShouldProcess($DatabaseType, 'Install database')) {
    Update-SbaState { param($state) if (-not $state.Databases) { $state.Databases = @{} }; $state.Databases[$DatabaseType] = '11.0.0' }
}
$result = [pscustomobject]@{ DatabaseType = $DatabaseType; Installed = $true; Version = '11.0.0' }
Write-Report $Report "Install-CsDatabase $DatabaseType" $result
$result
