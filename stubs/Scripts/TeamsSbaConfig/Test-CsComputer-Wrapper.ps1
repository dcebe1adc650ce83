# Stand-in for the Windows host's Test-CsComputer-Wrapper: whether this computer is enabled in the topology, with an
# .html report.
[CmdletBinding()]
param(
    [string]$Report
)

$state = Get-SbaState
$result = [pscustomobject]@{ Computer = Get-LocalFqdn; InTopology = [bool]$state.Topology; Enabled = [bool]$state.ComputerEnabled }
Write-Report $Report 'Test-CsComputer' $result
$result
