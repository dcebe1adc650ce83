# Stand-in for the Windows host's Set-VirtualAdaptersNames: gives each network adapter of this (virtual) machine
# the name of its role (the DisplayName of Get-VirtualAdapterMapping) as its connection name.
[CmdletBinding()]
param()

$names = @{}
Get-HostAdapterRole | ForEach-Object { $names[[string]$_.Index] = $_.DisplayName }
Update-HostWmi 'Win32_NetworkAdapter' {
    param($adapters)
    foreach ($adapter in $adapters) {
        $name = $names[[string]$adapter.Index]
        if ($name -and $adapter.NetConnectionID -ne $name) {
            Write-Verbose "Renaming network adapter '$($adapter.NetConnectionID)' to '$name'"
            $adapter.NetConnectionID = $name
        }
    }
}
