# Stand-in for the Windows host's Add-computerWrapper: joins the computer to a domain (optionally renaming it and
# adding the SBA technicians group of the domain). The domain must be found by name (DNS); the join takes
# effect at the next restart.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$DomainName,
    [string]$NewName,
    [Parameter(Mandatory)][string]$UserName,
    [Parameter(Mandatory)][string]$UserPassword,
    [string]$SbaTechniciansGroupDomainName,
    [string]$SbaTechniciansGroupDomainUser,
    [string]$SbaTechniciansGroupDomainPassword
)

try {
    $controller = [System.Net.Dns]::GetHostEntry($DomainName).HostName
} catch {
    Write-Error "Computer '$([Environment]::MachineName)' failed to join domain '$DomainName': the specified domain either does not exist or could not be contacted ($($_.Exception.InnerException.Message))"
    return
}
Write-Verbose "Domain controller of '$DomainName': $controller; joining as '$UserName'"
Update-SbaState {
    param($state)
    $state.Domain = $DomainName
    $state.PendingDomainChange = $true
    if ($NewName) { $state.PendingName = $NewName }
    if ($SbaTechniciansGroupDomainName) { $state.SbaTechniciansGroup = "$SbaTechniciansGroupDomainName\$SbaTechniciansGroupDomainUser" }
}
[pscustomobject]@{
    ComputerName = if ($NewName) { $NewName } else { [Environment]::MachineName }
    HasSucceeded = $true
}
