# Stand-in for the Windows host's Get-MediationServerCallCounters: a sample of the mediation server's call counters.
[CmdletBinding()]
param(
    [int]$SampleInterval = 1
)

Get-CounterSample @(
    '\LS:MediationServer - Inbound Calls(_Total)\- Current'
    '\LS:MediationServer - Outbound Calls(_Total)\- Current'
) $SampleInterval
