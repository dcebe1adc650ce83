# Stand-in for the Windows host's Set-RdpFirewallWhitelist: restricts the remote desktop firewall rule to the
# given remote addresses ("Any" lifts the restriction).
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string[]]$WhiteList
)

Update-SbaState { param($state) $state.RdpWhiteList = $WhiteList }
Write-Verbose "Remote desktop firewall rule: $($WhiteList -join ', ')"
