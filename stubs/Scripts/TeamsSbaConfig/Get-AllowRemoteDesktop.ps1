# Stand-in for the Windows host's Get-AllowRemoteDesktop: whether remote desktop connections are allowed.
param()

[bool](Get-SbaState).RemoteDesktop
