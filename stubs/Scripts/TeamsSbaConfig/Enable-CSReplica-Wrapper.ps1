# Stand-in for the Skype for Business management shell's Enable-CsReplica: enables this computer's replica of the
# management store, which lives in the registrar databases.
[CmdletBinding()]
param(
    [string]$Report
)

$databases = (Get-SbaState).Databases
if (-not ($databases -and $databases['registrar'])) {
    Write-Error 'Cannot enable the replica: the registrar databases are not installed'
    return
}
Update-SbaState { param($state) $state.ReplicaEnabled = $true }
$result = [pscustomobject]@{ Replica = Get-LocalFqdn; Enabled = $true }
Write-Report $Report 'Enable-CsReplica' $result
$result
