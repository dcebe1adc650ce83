# Stand-in for the Windows host's Remove-computerWrapper: takes the computer out of its domain into the workgroup,
# at the next restart.
[CmdletBinding()]
param(
    [string]$UserName,
    [string]$UserPassword
)

$domain = (Get-SbaState).Domain
if (-not $domain) {
    Write-Error "Computer '$([Environment]::MachineName)' is not part of a domain"
    return
}
Update-SbaState { param($state) $state.Domain = $null; $state.PendingDomainChange = $true }
Write-Verbose "Removed from domain '$domain'$(if ($UserName) { " as '$UserName'" })"
[pscustomobject]@{
    ComputerName = [Environment]::MachineName
    HasSucceeded = $true
}
