# Stand-in for the Windows host's Get-RdpFirewallWhitelist: the remote addresses the remote desktop firewall rule
# lets in ("Any" when it is not restricted).
param()

$list = (Get-SbaState).RdpWhiteList
[pscustomobject]@{
    RemoteAddress = [string[]]$(if ($list) { $list } else { 'Any' })
}
