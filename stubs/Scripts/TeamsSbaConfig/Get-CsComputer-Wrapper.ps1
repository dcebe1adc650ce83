# Stand-in for the Skype for Business management shell's Get-CsComputer: the computers of the imported topology
# whose name matches the filter; none before the topology is imported.
[CmdletBinding()]
param(
    [string]$Filter = '*'
)

$topology = (Get-SbaState).Topology
if ($topology -and $topology.Fqdn -like $Filter) {
    [pscustomobject]@{ Identity = $topology.Fqdn; Pool = $topology.Pool; Fqdn = $topology.Fqdn }
}
