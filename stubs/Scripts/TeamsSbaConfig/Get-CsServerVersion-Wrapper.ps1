# Stand-in for the Skype for Business management shell's Get-CsServerVersion: the installed server product and its
# version, from products.json (the Windows Installer stand-in).
[CmdletBinding()]
param()

$path = Join-Path $script:HostStateFolder 'products.json'
$product = if (Test-Path $path) { Get-Content $path -Raw | ConvertFrom-Json | Where-Object { $_.ProductName -like '*Server*Core Components*' } | Select-Object -First 1 }
if (-not $product) {
    Write-Error 'No Lync or Skype for Business Server is installed'
    return
}
"$($product.ProductName -replace ',.*$', '') ($($product.ProductVersion)): Volume license key installed."
