# Stand-in for the Skype for Business management shell's Request-CsCertificate: -New sends a certificate request
# for this computer and the extra domains to a certification authority, where it waits for approval; -List shows
# the waiting requests, -Clear drops them (all, or the one of RequestId), -Retrieve fetches the oldest one, issued,
# into the LocalMachine\My store. With an .html report.
[CmdletBinding()]
param(
    [switch]$New,
    [switch]$List,
    [switch]$Clear,
    [switch]$Retrieve,
    [string]$Type = 'Default',
    [string]$CA,
    [string]$DomainName,
    [int]$RequestId,
    [string]$Report
)

$pending = @((Get-SbaState).PendingRequests | Where-Object { $_ })
if ($New) {
    if (-not $CA) {
        Write-Error 'A certification authority (CA) is required'
        return
    }
    $id = [int](1 + ($pending | ForEach-Object { [int]$_.RequestId } | Measure-Object -Maximum).Maximum)
    $domains = if ($DomainName) { $DomainName -split ',' } else { @() }
    Update-SbaState { param($state) $state.PendingRequests = @($pending) + @(@{ RequestId = $id; CA = $CA; Type = $Type; DomainNames = $domains }) }
    $result = [pscustomobject]@{ RequestStatus = 'Pending'; Thumbprint = $null; RequestId = $id; Assigned = $false }
} elseif ($List) {
    $result = $pending | ForEach-Object { [pscustomobject]@{ RequestId = [int]$_.RequestId; CA = $_.CA } }
} elseif ($Clear) {
    $left = @($pending | Where-Object { $RequestId -and $_.RequestId -ne $RequestId })
    if ($RequestId -and $left.Count -eq $pending.Count) {
        Write-Error "Pending certificate request '$RequestId' not found"
        return
    }
    Update-SbaState { param($state) $state.PendingRequests = $left }
    Write-Verbose "Cleared $($pending.Count - $left.Count) pending request(s)"
} elseif ($Retrieve) {
    if ($pending.Count -eq 0) {
        Write-Error 'There is no pending certificate request'
        return
    }
    $request = $pending[0]
    $certificate = New-StoreCertificate (Get-LocalFqdn) $request.DomainNames 2
    Update-SbaState { param($state) $state.PendingRequests = @($pending | Select-Object -Skip 1) }
    $result = [pscustomobject]@{ RequestStatus = 'Issued'; Thumbprint = $certificate.Thumbprint; RequestId = [int]$request.RequestId; Assigned = $false }
}
Write-Report $Report 'Request-CsCertificate' $result
$result
