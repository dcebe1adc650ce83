# Stand-in for the Skype for Business management shell's Test-CsDatabase: the databases of a type (lyss or
# registrar) in the given SQL instance, installed or not, with an .html report.
[CmdletBinding()]
param(
    [Parameter(Mandatory)][ValidateSet('lyss', 'registrar')][string]$DatabaseType,
    [Parameter(Mandatory)][string]$SqlServerFqdn,
    [Parameter(Mandatory)][string]$SqlInstanceName,
    [string]$Report
)

$names = @{ lyss = @('lyss'); registrar = @('rtcxds', 'rtcshared', 'rtcab') }[$DatabaseType]
$installed = (Get-SbaState).Databases
$results = foreach ($name in $names) {
    $version = if ($installed -and $installed[$DatabaseType]) { $installed[$DatabaseType] } else { $null }
    [pscustomobject]@{
        SqlServerFqdn    = $SqlServerFqdn
        SqlInstanceName  = $SqlInstanceName
        DatabaseName     = $name
        DataSource       = "$SqlServerFqdn\$SqlInstanceName"
        SQLServerVersion = '13.0.5026.0'
        ExpectedVersion  = '11.0.0'
        InstalledVersion = $version
        Succeed          = [bool]$version
    }
}
Write-Report $Report "Test-CsDatabase $DatabaseType" $results
$results
