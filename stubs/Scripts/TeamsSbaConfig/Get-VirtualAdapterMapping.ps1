# Stand-in for the Windows host's Get-VirtualAdapterMapping: the network adapters of this (virtual) machine, those
# of the WMI stand-in, with their roles (Get-HostAdapterRole of @Common-Env@).
[CmdletBinding()]
param()

Get-HostAdapterRole
