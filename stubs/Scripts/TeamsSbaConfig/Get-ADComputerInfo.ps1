# Stand-in for the Windows host's Get-ADComputerInfo: the computer's entry in the Active Directory of a domain.
# Only the domain this computer joined can be searched; the computers in it are this one (under its new name when
# renamed), and it is in the SBA topology when one was imported.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$ComputerName,
    [Parameter(Mandatory)][string]$DomainName,
    [string]$UserName,
    [string]$UserPassword
)

$state = Get-SbaState
if ($state.Domain -ne $DomainName) {
    Write-Error "The server in domain '$DomainName' could not be contacted"
    return
}
$names = @([Environment]::MachineName, $state.PendingName) | Where-Object { $_ }
$found = $names -contains $ComputerName
$dc = ($DomainName.Split('.') | ForEach-Object { "DC=$_" }) -join ','
[pscustomobject]@{
    Path          = if ($found) { "CN=$ComputerName,CN=Computers,$dc" } else { $null }
    IsAdComputer  = $found
    IsSbaTopology = $found -and [bool]$state.Topology
}
