# Stand-in for the Windows host's Get-PendingReboot: whether each computer waits for a restart, for a rename or
# a domain change this host made, or for updates (/var/run/reboot-required on this machine).
[CmdletBinding()]
param(
    [string[]]$ComputerName = [Environment]::MachineName
)

$state = Get-SbaState
foreach ($computer in $ComputerName) {
    if ($computer -ne [Environment]::MachineName) {
        Write-Error "Cannot connect to '$computer': only the local computer is reachable"
        continue
    }
    $rename = [bool]$state.PendingName
    $updates = [bool](Test-Path '/var/run/reboot-required')
    [pscustomobject]@{
        Computer           = $computer
        CBServicing        = $false
        WindowsUpdate      = $updates
        CCMClientSDK       = $null
        PendComputerRename = $rename
        PendFileRename     = $false
        PendFileRenVal     = $null
        RebootPending      = $rename -or $updates -or [bool]$state.PendingDomainChange
    }
}
