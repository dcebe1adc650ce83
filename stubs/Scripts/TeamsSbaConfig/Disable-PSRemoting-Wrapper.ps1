# Stand-in for the Windows host's Disable-PSRemoting-Wrapper: disables PowerShell remoting.
[CmdletBinding()]
param()

Update-SbaState { param($state) $state.PSRemoting = $false }
