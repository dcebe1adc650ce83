# Stand-in for the appliance's Get-NetworkAdapterMapping: maps the network adapters of the known hardware
# models to their roles. This computer is none of those models.
[CmdletBinding()]
param()

$model = [System.Runtime.InteropServices.RuntimeInformation]::OSDescription
Write-Verbose "Hardware model of $(Get-LocalFqdn): $model"
throw 'Unidentified hardware'
