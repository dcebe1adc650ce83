# Stand-in for the Windows host's Test-PSRemoting: whether PowerShell remoting is enabled.
[CmdletBinding()]
param()

[bool](Get-SbaState).PSRemoting
