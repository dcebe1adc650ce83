# Stand-in for the Windows host's Get-UserRegistrationCounters: a sample of the registrar's user counters.
[CmdletBinding()]
param(
    [int]$SampleInterval = 1
)

Get-CounterSample @(
    '\LS:SIP - Peers(Clients)\SIP - Connections Active'
    '\LS:USrv - Endpoint Cache\USrv - Active Registered Endpoints'
) $SampleInterval
