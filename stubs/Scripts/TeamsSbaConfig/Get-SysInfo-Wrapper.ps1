# Stand-in for the Windows host's Get-SysInfo-Wrapper: the computer's name, domain or workgroup, operating system,
# memory and last boot, from this machine and the domain the host state has joined.
[CmdletBinding()]
param()

$state = Get-SbaState
$inDomain = [bool]$state.Domain
[pscustomobject]@{
    Name                = [Environment]::MachineName
    Domain              = if ($inDomain) { $state.Domain } else { 'WORKGROUP' }
    Workgroup           = if ($inDomain) { $null } else { 'WORKGROUP' }
    PartOfDomain        = $inDomain
    OsCaption           = [System.Runtime.InteropServices.RuntimeInformation]::OSDescription
    OsVersion           = [Environment]::OSVersion.Version.ToString()
    TotalPhysicalMemory = [GC]::GetGCMemoryInfo().TotalAvailableMemoryBytes
    LastBootUpTime      = (Get-Date).AddMilliseconds(-[Environment]::TickCount64)
}
