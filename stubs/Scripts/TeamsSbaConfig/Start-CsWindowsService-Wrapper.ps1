# Stand-in for the Skype for Business management shell's Start-CsWindowsService: starts the SBA's Windows services
# (all, or the one named) in services.json; the computer must be enabled in the topology first.
[CmdletBinding()]
param(
    [string]$Name,
    [string]$Report
)

if (-not (Get-SbaState).ComputerEnabled) {
    Write-Error "Cannot start the services: '$(Get-LocalFqdn)' is not enabled in the topology"
    return
}
$services = @(Get-HostService '^(RTC.*|REPLICA)$' | Where-Object { -not $Name -or $_.ServiceName -eq $Name })
if ($services.Count -eq 0) {
    Write-Error "Service '$Name' not found"
    return
}
Set-HostServiceStatus $services.ServiceName 'Running'
Write-Verbose "Started $($services.ServiceName -join ', ')"
Write-Report $Report 'Start-CsWindowsService' (Get-HostService '^(RTC.*|REPLICA)$')
