# Stand-in for the Windows host's Reset-PasswordWrapper: sets the password of a local account, in users.txt of the
# Windows logon stand-in.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string]$DomainUser,
    [Parameter(Mandatory)][string]$Password
)

$user = ($DomainUser -split '[\\/]')[-1]
$path = Join-Path $script:HostStateFolder 'users.txt'
$lines = @(Get-Content $path)
$index = 0..($lines.Count - 1) | Where-Object { $lines[$_] -match "^(\.|$([Environment]::MachineName))\\$([regex]::Escape($user))`t" } | Select-Object -First 1
if ($null -eq $index) {
    Write-Error "The user name could not be found: '$DomainUser'"
    return
}
$fields = $lines[$index] -split "`t"
$fields[1] = $Password
$lines[$index] = $fields -join "`t"
Set-Content $path $lines
[pscustomobject]@{
    UserName        = $user
    PasswordLastSet = [DateTime]::Now
}
