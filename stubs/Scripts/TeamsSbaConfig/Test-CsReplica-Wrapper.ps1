# Stand-in for the Windows host's Test-CsReplica-Wrapper: whether this computer's replica of the management store
# is enabled, with an .html report.
[CmdletBinding()]
param(
    [string]$Report
)

$state = Get-SbaState
$result = [pscustomobject]@{ Replica = Get-LocalFqdn; Enabled = [bool]$state.ReplicaEnabled }
Write-Report $Report 'Test-CsReplica' $result
$result
