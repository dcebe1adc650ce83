# Stand-in for the Windows host's Get-WmiObject-Wrapper: the instances of a WMI class: Win32_OperatingSystem and
# Win32_ComputerSystem of this machine, the others from the WMI stand-in (wmi/<class>.json).
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$Class
)

switch ($Class) {
    'Win32_OperatingSystem' {
        [pscustomobject]@{
            Caption        = [System.Runtime.InteropServices.RuntimeInformation]::OSDescription
            Version        = [Environment]::OSVersion.Version.ToString()
            CSName         = [Environment]::MachineName
            LastBootUpTime = [DateTime]::Now.AddMilliseconds(-[Environment]::TickCount64)
        }
    }
    'Win32_ComputerSystem' {
        $domain = (Get-SbaState).Domain
        [pscustomobject]@{
            Name                      = [Environment]::MachineName
            Domain                    = if ($domain) { $domain } else { 'WORKGROUP' }
            PartOfDomain              = [bool]$domain
            NumberOfLogicalProcessors = [Environment]::ProcessorCount
            TotalPhysicalMemory       = [GC]::GetGCMemoryInfo().TotalAvailableMemoryBytes
        }
    }
    default {
        $path = Join-Path $script:HostStateFolder "wmi/$Class.json"
        if (-not (Test-Path $path)) {
            Write-Error "Invalid class '$Class'"
            return
        }
        Get-Content $path -Raw | ConvertFrom-Json | ForEach-Object { $_ }
    }
}
