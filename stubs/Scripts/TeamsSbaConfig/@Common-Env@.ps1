# Stand-in for the Windows host's common environment script that TeamsSbaConfig runs before each of its
# scripts: what they share. This host's state as the scripts change it (remote desktop, PowerShell remoting,
# domain, topology, databases, certificates, internal network) is sba.json in the Windows host state folder
# (WINDOWS_HOST_STATE, else WindowsHost beside the program), beside the stand-ins' services.json, perfcounters.json,
# wmi/ (the network adapters among them), and certificates/LocalMachine/My/.
$script:HostStateFolder = if ($env:WINDOWS_HOST_STATE) { $env:WINDOWS_HOST_STATE } else { Join-Path ([AppContext]::BaseDirectory) 'WindowsHost' }

# The state as a hashtable (empty when there is none yet).
function Get-SbaState {
    $path = Join-Path $script:HostStateFolder 'sba.json'
    if (Test-Path $path) { Get-Content $path -Raw | ConvertFrom-Json -AsHashtable } else { @{} }
}

# Runs $Change on the state under a lock, writes the state back and returns what $Change returned.
function Update-SbaState([scriptblock]$Change) {
    $lock = [System.Threading.Mutex]::new($false, 'TeamsSbaConfigHostState')
    [void]$lock.WaitOne()
    try {
        $state = Get-SbaState
        $result = & $Change $state
        New-Item -ItemType Directory -Force $script:HostStateFolder | Out-Null
        $state | ConvertTo-Json -Depth 10 | Set-Content (Join-Path $script:HostStateFolder 'sba.json')
        $result
    } finally {
        $lock.ReleaseMutex()
        $lock.Dispose()
    }
}

# This computer's fully qualified name.
function Get-LocalFqdn { [System.Net.Dns]::GetHostEntry('localhost').HostName }

# The services of services.json (the service control manager stand-in) whose names match $Pattern.
function Get-HostService([string]$Pattern = '.*') {
    $path = Join-Path $script:HostStateFolder 'services.json'
    if (Test-Path $path) { @(Get-Content $path -Raw | ConvertFrom-Json) | Where-Object { $_.ServiceName -match $Pattern } }
}

# Sets the Status of the named services of services.json.
function Set-HostServiceStatus([string[]]$Name, [string]$Status) {
    $path = Join-Path $script:HostStateFolder 'services.json'
    $services = @(Get-Content $path -Raw | ConvertFrom-Json)
    $services | Where-Object { $_.ServiceName -in $Name } | ForEach-Object { $_.Status = $Status }
    ConvertTo-Json -InputObject $services -Depth 5 | Set-Content $path
}

# The physical network adapters of the WMI stand-in (wmi/Win32_NetworkAdapter.json), in index order.
function Get-HostAdapter {
    $path = Join-Path $script:HostStateFolder 'wmi/Win32_NetworkAdapter.json'
    if (Test-Path $path) { @(Get-Content $path -Raw | ConvertFrom-Json) | Where-Object { $_.PhysicalAdapter } | Sort-Object { [int]$_.Index } }
}

# The roles of the host's network adapters (as the virtual edition maps them): the first adapter is external, the
# others internal; DisplayName is the name of the role (External, Internal, Internal 2, ...).
function Get-HostAdapterRole {
    $adapters = @(Get-HostAdapter)
    $internal = 0
    foreach ($adapter in $adapters) {
        $external = $adapter -eq $adapters[0]
        if (-not $external) { $internal++ }
        [pscustomobject]@{
            Hardware        = 'Virtual'
            AdapterType     = if ($external) { 'External' } else { 'Internal' }
            Index           = [int]$adapter.Index
            Name            = $adapter.Name
            NetConnectionID = $adapter.NetConnectionID
            DisplayName     = if ($external) { 'External' } elseif ($internal -eq 1) { 'Internal' } else { "Internal $internal" }
            VlanID          = $null
        }
    }
}

# The internal private network: the IPv4 address and netmask of the internal adapter (the first internal one) in
# the WMI stand-in, with the VLAN and ping address kept in sba.json (InternalPrivateNetwork).
function Get-InternalNetwork {
    $adapter = Get-HostAdapterRole | Where-Object { $_.AdapterType -eq 'Internal' } | Select-Object -First 1
    if (-not $adapter) {
        Write-Error 'No internal network adapter found'
        return
    }
    $path = Join-Path $script:HostStateFolder 'wmi/Win32_NetworkAdapterConfiguration.json'
    $configuration = @(Get-Content $path -Raw | ConvertFrom-Json) | Where-Object { [int]$_.Index -eq $adapter.Index }
    $addresses = @($configuration.IPAddress | Where-Object { $_ })
    $first = 0
    while ($first -lt $addresses.Count -and $addresses[$first] -like '*:*') { $first++ }
    $saved = (Get-SbaState).InternalPrivateNetwork
    [pscustomobject]@{
        Index               = $adapter.Index
        IpAddress           = if ($first -lt $addresses.Count) { $addresses[$first] } else { $null }
        IpNetmask           = if ($first -lt $addresses.Count) { @($configuration.IPSubnet)[$first] } else { $null }
        VlanId              = if ($saved) { [int]$saved.VlanId } else { 0 }
        PingIpAddress       = if ($saved) { $saved.PingIpAddress } else { $null }
        LogicalAdapterName  = $adapter.NetConnectionID
        PhysicalAdapterName = $adapter.Name
    }
}

# Runs $Change on the instances of a class of the WMI stand-in (wmi/<Class>.json) and writes them back.
function Update-HostWmi([string]$Class, [scriptblock]$Change) {
    $path = Join-Path $script:HostStateFolder "wmi/$Class.json"
    $instances = @(Get-Content $path -Raw | ConvertFrom-Json)
    & $Change $instances
    ConvertTo-Json -InputObject $instances -Depth 5 | Set-Content $path
}

# Writes a small .html report of what a script did to the path the request gave.
function Write-Report([string]$Report, [string]$Title, $Items) {
    if ($Report) {
        $Items | ConvertTo-Html -Title $Title -PreContent "<h1>$Title</h1><p>$(Get-Date -Format o) on $(Get-LocalFqdn)</p>" | Set-Content $Report
    }
}

# The folder of a certificate store of the Windows stand-in: Cert:\LocalMachine\My is certificates/LocalMachine/My.
function Get-StoreFolder([string]$CertStoreLocation = 'Cert:\LocalMachine\My') {
    $parts = ($CertStoreLocation -replace '^Cert:', '').Trim('\') -split '\\'
    Join-Path $script:HostStateFolder (@('certificates') + $parts -join '/')
}

# The certificates of a store.
function Get-StoreCertificate([string]$CertStoreLocation = 'Cert:\LocalMachine\My') {
    $folder = Get-StoreFolder $CertStoreLocation
    if (Test-Path $folder) {
        Get-ChildItem $folder -File | ForEach-Object {
            if ($_.Extension -eq '.pfx') { [System.Security.Cryptography.X509Certificates.X509CertificateLoader]::LoadPkcs12FromFile($_.FullName, $null) }
            else { [System.Security.Cryptography.X509Certificates.X509CertificateLoader]::LoadCertificateFromFile($_.FullName) }
        }
    }
}

# A new RSA certificate for CN=$Subject and the DNS names, signed by itself, with its private key in the store.
function New-StoreCertificate([string]$Subject, [string[]]$DnsNames, [int]$Years, [string]$CertStoreLocation = 'Cert:\LocalMachine\My') {
    $key = [System.Security.Cryptography.RSA]::Create(2048)
    $request = [System.Security.Cryptography.X509Certificates.CertificateRequest]::new("CN=$Subject", $key,
        [System.Security.Cryptography.HashAlgorithmName]::SHA256, [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)
    $san = [System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder]::new()
    @($Subject) + @($DnsNames) | Where-Object { $_ } | Select-Object -Unique | ForEach-Object { $san.AddDnsName($_) }
    $request.CertificateExtensions.Add($san.Build())
    $certificate = $request.CreateSelfSigned([DateTimeOffset]::Now.AddMinutes(-5), [DateTimeOffset]::Now.AddYears($Years))
    $folder = Get-StoreFolder $CertStoreLocation
    New-Item -ItemType Directory -Force $folder | Out-Null
    [System.IO.File]::WriteAllBytes((Join-Path $folder "$($certificate.Thumbprint).pfx"), $certificate.Export('Pfx'))
    $certificate
}

# Samples of the counters, as Get-Counter gives them: { Path, CookedValue } after $SampleInterval seconds. The values
# are those of perfcounters.json (the performance counter stand-in), else for \Processor(_Total)\% Processor Time,
# \Memory\Available MBytes and \LogicalDisk(_Total)\% Free Space this machine's; an unknown counter is an error.
function Get-CounterSample([string[]]$Counter, [int]$SampleInterval) {
    $path = Join-Path $script:HostStateFolder 'perfcounters.json'
    $known = if (Test-Path $path) { @(Get-Content $path -Raw | ConvertFrom-Json) } else { @() }
    $cpu = { (Get-Content /proc/stat -TotalCount 1) -split '\s+' | Select-Object -Skip 1 | ForEach-Object { [double]$_ } }
    $before = & $cpu
    Start-Sleep -Seconds $SampleInterval
    $after = & $cpu
    foreach ($name in $Counter) {
        $entry = $known | Where-Object {
            $instance = if ($_.Instance) { "($($_.Instance))" } else { '' }
            "\$($_.Category)$instance\$($_.Counter)" -eq $name
        } | Select-Object -First 1
        $value = if ($entry) { [double]$entry.Value }
        elseif ($name -eq '\Processor(_Total)\% Processor Time') {
            $total = ($after | Measure-Object -Sum).Sum - ($before | Measure-Object -Sum).Sum
            if ($total -gt 0) { 100 * (1 - ($after[3] - $before[3]) / $total) } else { 0.0 }
        }
        elseif ($name -eq '\Memory\Available MBytes') {
            [double](((Get-Content /proc/meminfo | Where-Object { $_ -like 'MemAvailable:*' }) -split '\s+')[1]) / 1024
        }
        elseif ($name -eq '\LogicalDisk(_Total)\% Free Space') {
            $drive = [System.IO.DriveInfo]::new('/')
            100.0 * $drive.AvailableFreeSpace / $drive.TotalSize
        }
        if ($null -eq $value) {
            Write-Error "The specified object was not found on the computer: '$name'"
            continue
        }
        [pscustomobject]@{ Path = "\\$([Environment]::MachineName)$name".ToLowerInvariant(); CookedValue = [double]$value }
    }
}
