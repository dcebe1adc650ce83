# Stand-in for the Skype for Business management shell's Get-CsManagementConnection: the management store this
# computer reads, its local replica (read-only until the replica is enabled).
[CmdletBinding()]
param()

$state = Get-SbaState
[pscustomobject]@{
    StoreProvider = 'Sql'
    Connection    = "Data Source=$(Get-LocalFqdn)\rtclocal;Initial Catalog=xds"
    ReadOnly      = -not [bool]$state.ReplicaEnabled
}
