# Stand-in for the Skype for Business management shell's Get-CsSipDomain: the SIP domain of the deployment, the
# domain this computer joined, else its own DNS domain.
[CmdletBinding()]
param()

$domain = (Get-SbaState).Domain
if (-not $domain) {
    $fqdn = Get-LocalFqdn
    $domain = if ($fqdn.Contains('.')) { $fqdn.Substring($fqdn.IndexOf('.') + 1) } else { $fqdn }
}
[pscustomobject]@{ Name = $domain; IsDefault = $true }
