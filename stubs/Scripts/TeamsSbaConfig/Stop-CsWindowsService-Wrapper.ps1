# Stand-in for the Skype for Business management shell's Stop-CsWindowsService: stops the SBA's Windows services
# (all, or the one named) in services.json.
[CmdletBinding()]
param(
    [string]$Name,
    [string]$Report
)

$services = @(Get-HostService '^(RTC.*|REPLICA)$' | Where-Object { -not $Name -or $_.ServiceName -eq $Name })
if ($services.Count -eq 0) {
    Write-Error "Service '$Name' not found"
    return
}
Set-HostServiceStatus $services.ServiceName 'Stopped'
Write-Verbose "Stopped $($services.ServiceName -join ', ')"
Write-Report $Report 'Stop-CsWindowsService' (Get-HostService '^(RTC.*|REPLICA)$')
