# Stand-in for the Windows host's Enable-PSRemoting-Wrapper: enables PowerShell remoting.
[CmdletBinding()]
param()

Update-SbaState { param($state) $state.PSRemoting = $true }
