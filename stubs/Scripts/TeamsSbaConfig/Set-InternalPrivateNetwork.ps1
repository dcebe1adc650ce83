# Stand-in for the Windows host's Set-InternalPrivateNetwork: puts the internal adapter (the first internal one of
# Get-VirtualAdapterMapping) on the VLAN with the static address and netmask, and pings the ping address through it
# (a warning when it doesn't answer). The address is the adapter's in the WMI stand-in, the VLAN and the ping
# address are kept in sba.json (InternalPrivateNetwork).
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$IpAddress,
    [Parameter(Mandatory)][string]$IpNetmask,
    [int]$VlanId,
    [string]$PingIpAddress
)

$adapter = Get-InternalNetwork
if (-not $adapter) {
    return
}
Write-Verbose "Internal adapter '$($adapter.LogicalAdapterName)': $IpAddress/$IpNetmask on VLAN $VlanId"
Update-HostWmi 'Win32_NetworkAdapterConfiguration' {
    param($configurations)
    $configuration = $configurations | Where-Object { [int]$_.Index -eq $adapter.Index }
    $addresses = @($configuration.IPAddress | Where-Object { $_ })
    $subnets = @($configuration.IPSubnet)
    $ip6 = @(for ($i = 0; $i -lt $addresses.Count; $i++) { if ($addresses[$i] -like '*:*') { $i } })
    $configuration.IPAddress = @($IpAddress) + @($ip6 | ForEach-Object { $addresses[$_] })
    $configuration.IPSubnet = @($IpNetmask) + @($ip6 | ForEach-Object { $subnets[$_] })
    $configuration.DHCPEnabled = $false
}
Update-SbaState { param($state) $state.InternalPrivateNetwork = @{ VlanId = $VlanId; PingIpAddress = $PingIpAddress } }

if ($PingIpAddress -and -not (Test-Connection -TargetName $PingIpAddress -Count 1 -Quiet -TimeoutSeconds 2)) {
    Write-Warning "$PingIpAddress does not answer on the internal private network"
}
Get-InternalNetwork | Select-Object -ExcludeProperty Index
