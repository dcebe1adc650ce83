# Stand-in for the Windows host's Get-MicrosoftTeamsVersion: the version of the MicrosoftTeams PowerShell module
# installed on this machine.
[CmdletBinding()]
param()

$module = Get-Module -ListAvailable -Name MicrosoftTeams | Sort-Object Version -Descending | Select-Object -First 1
if (-not $module) {
    Write-Error 'The MicrosoftTeams module is not installed'
    return
}
[pscustomobject]@{ Name = $module.Name; Version = $module.Version.ToString() }
