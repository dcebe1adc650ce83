# Stand-in for the Windows host's Get-Counter-Wrapper: a sample of each given performance counter.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][string[]]$Counter,
    [int]$SampleInterval = 1
)

Get-CounterSample $Counter $SampleInterval
