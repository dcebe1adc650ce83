# Stand-in for the Windows host's Rename-Computer-Wrapper: renames the computer at the next restart. A computer
# name has at most 15 letters, digits and hyphens, and not only digits.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$NewName,
    [string]$UserName,
    [string]$UserPassword
)

if ($NewName -notmatch '^[A-Za-z0-9-]{1,15}$' -or $NewName -match '^[0-9]+$') {
    Write-Error "Skip computer '$([Environment]::MachineName)' with new name '$NewName' because the new name is not valid"
    return
}
Update-SbaState { param($state) $state.PendingName = $NewName }
[pscustomobject]@{
    HasSucceeded    = $true
    NewComputerName = $NewName
    OldComputerName = [Environment]::MachineName
}
