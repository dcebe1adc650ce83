# Stand-in for the Windows host's Export-Import-CSConfiguration-Wrapper: copies the topology from the central
# management store into the local store. The topology holds this computer as the branch appliance of its pool.
[CmdletBinding()]
param()

$fqdn = Get-LocalFqdn
$topology = @{ Identity = "PstnGateway:$fqdn"; Pool = $fqdn; Fqdn = $fqdn; Imported = [DateTime]::Now.ToString('o') }
Update-SbaState { param($state) $state.Topology = $topology }
[pscustomobject]$topology
