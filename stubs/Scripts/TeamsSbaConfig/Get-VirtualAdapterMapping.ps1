# Stand-in for the Windows host's Get-VirtualAdapterMapping: the network adapters of this (virtual) machine with
# their roles: the first Ethernet adapter is external, the others internal.
[CmdletBinding()]
param()

$adapters = @([System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object { $_.NetworkInterfaceType -ne 'Loopback' })
$external = $adapters | Where-Object { $_.NetworkInterfaceType -eq 'Ethernet' } | Select-Object -First 1
$index = 0
$adapters | ForEach-Object {
    $index++
    [pscustomobject]@{
        Hardware        = 'Virtual'
        AdapterType     = if ($_ -eq $external) { 'External' } else { 'Internal' }
        Index           = $index
        Name            = $_.Description
        NetConnectionID = $_.Name
        DisplayName     = $_.Name
        VlanID          = $null
    }
}
