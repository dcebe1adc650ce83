# Stand-in for the Windows host's Set-AllowRemoteDesktop: allows or refuses remote desktop connections.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][bool]$Allow
)

Update-SbaState { param($state) $state.RemoteDesktop = $Allow }
Write-Verbose "Remote desktop $(if ($Allow) { 'allowed' } else { 'refused' })"
