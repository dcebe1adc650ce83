# Stand-in for the Skype for Business management shell's Get-CsWindowsService: the SBA's Windows services (those of
# services.json named RTC*) with their roles, all or the one named, with an .html report.
[CmdletBinding()]
param(
    [string]$Name,
    [string]$Report
)

$roles = @{ RTCSRV = 'Registrar'; RTCMEDSRV = 'MediationServer'; REPLICA = 'Replica'; RTCCLSAGT = 'CentralLogging' }
$results = Get-HostService '^(RTC.*|REPLICA)$' | Where-Object { -not $Name -or $_.ServiceName -eq $Name } | ForEach-Object {
    [pscustomobject]@{
        Name          = $_.ServiceName
        DisplayName   = $_.DisplayName
        Status        = $_.Status
        RoleName      = [string[]]@($roles[$_.ServiceName])
        ActivityLevel = if ($_.Status -eq 'Running') { 'Normal' } else { '' }
    }
}
Write-Report $Report 'Get-CsWindowsService' $results
$results
