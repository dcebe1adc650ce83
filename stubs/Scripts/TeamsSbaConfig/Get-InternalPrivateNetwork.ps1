# Stand-in for the Windows host's Get-InternalPrivateNetwork: the internal adapter's address, netmask and VLAN and
# the ping address (Get-InternalNetwork of @Common-Env@).
[CmdletBinding()]
param()

Get-InternalNetwork | Select-Object -ExcludeProperty Index
