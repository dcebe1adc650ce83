# Stand-in for the Skype for Business management shell's Enable-CsComputer: enables this computer's roles of the
# imported topology; the replica must be enabled first.
[CmdletBinding()]
param(
    [string]$Report
)

$state = Get-SbaState
if (-not $state.Topology) {
    Write-Error "Cannot enable '$(Get-LocalFqdn)': the computer is not in the topology"
    return
}
if (-not $state.ReplicaEnabled) {
    Write-Error "Cannot enable '$(Get-LocalFqdn)': the local replica is not enabled"
    return
}
Update-SbaState { param($state) $state.ComputerEnabled = $true }
$result = [pscustomobject]@{ Computer = Get-LocalFqdn; Enabled = $true }
Write-Report $Report 'Enable-CsComputer' $result
$result
