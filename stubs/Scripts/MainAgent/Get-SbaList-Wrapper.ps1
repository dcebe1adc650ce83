# Stand-in for the Windows host's script that lists the branch appliances of the pool: this
# machine is the only one.
$hostEntry = [System.Net.Dns]::GetHostEntry([System.Environment]::MachineName)
[PSCustomObject]@{
    Fqdn    = $hostEntry.HostName
    Address = ($hostEntry.AddressList | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1).ToString()
}
