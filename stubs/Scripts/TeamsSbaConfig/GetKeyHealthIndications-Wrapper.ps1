# Stand-in for the Windows host's GetKeyHealthIndications-Wrapper: a sample of the SBA's key health indicators.
[CmdletBinding()]
param(
    [int]$SampleInterval = 1
)

Get-CounterSample @(
    '\Processor(_Total)\% Processor Time'
    '\Memory\Available MBytes'
    '\LogicalDisk(_Total)\% Free Space'
    '\LS:SIP - Peers(_Total)\SIP - Connections Active'
    '\LS:MediationServer - Health Indices(_Total)\- Load Call Failure Index'
) $SampleInterval
