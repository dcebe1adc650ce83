# Stand-in for the Skype for Business management shell's Uninstall-CsDatabase: removes the local databases of a
# type (lyss or registrar), with an .html report.
[CmdletBinding(SupportsShouldProcess)]
param(
    [Parameter(Mandatory)][ValidateSet('lyss', 'registrar')][string]$DatabaseType,
    [string]$Report
)

$databases = (Get-SbaState).Databases
if (-not ($databases -and $databases[$DatabaseType])) {
    Write-Error "The $DatabaseType databases are not installed"
    return
}
if ($PSCmdlet.ShouldProcess($DatabaseType, 'Uninstall database')) {
    Update-SbaState { param($state) $state.Databases.Remove($DatabaseType) }
}
$result = [pscustomobject]@{ DatabaseType = $DatabaseType; Installed = $false }
Write-Report $Report "Uninstall-CsDatabase $DatabaseType" $result
$result
