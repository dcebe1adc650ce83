# Stand-in for the Skype for Business management shell's Get-CsManagementStoreReplicationStatus: whether the
# replica is up to date, which it is once enabled.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$ReplicaFqdn
)

$state = Get-SbaState
$enabled = [bool]$state.ReplicaEnabled -and $ReplicaFqdn -eq (Get-LocalFqdn)
[pscustomobject]@{
    UpToDate           = $enabled
    ReplicaFqdn        = $ReplicaFqdn
    LastStatusReport   = if ($enabled) { [DateTime]::Now } else { $null }
    LastUpdateCreation = if ($enabled) { [DateTime]::Now } else { $null }
    ProductVersion     = '6.0.9319.0'
}
