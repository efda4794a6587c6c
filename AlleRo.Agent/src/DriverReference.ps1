# Describes an installed printer driver as the agent's DriverReference record and compares two
# such records. It defines only; Manufacturer.ps1, joined after it, acts.

# The catalog that the INF's [Version] section names (CatalogFile.NTamd64, else CatalogFile), as a
# plain file name beside the INF. A relative INF path is taken from the working directory, as
# DriverTrust takes it.
function Get-AlleRoCatalogPath([string]$InfPath) {
    $section = ''; $plain = $null; $amd64 = $null
    foreach ($raw in [IO.File]::ReadAllLines($InfPath)) {
        $line = $raw.Split(';')[0].Trim()
        if ($line.StartsWith('[')) { $section = $line.Trim('[', ']', ' '); continue }
        if ($section -ne 'Version' -or $line -notmatch '^([^=]+?)\s*=\s*"?([^"]*)"?$') { continue }
        if ($Matches[1] -eq 'CatalogFile.NTamd64') { $amd64 = $Matches[2] } elseif ($Matches[1] -eq 'CatalogFile') { $plain = $Matches[2] }
    }
    $name = $plain
    if ($amd64) { $name = $amd64 }
    if (-not $name -or $name -match '[\\/:]' -or $name -in '.', '..') { Stop-AlleRo 'DRIVER_SIGNATURE_INVALID' }
    Join-Path (Split-Path -Parent ([IO.Path]::GetFullPath($InfPath))) $name
}

function Get-AlleRoHash([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }

# Null when no 64-bit driver of that name is installed. DriverVersion packs four 16-bit numbers.
function Get-AlleRoDriverReference([string]$Name) {
    $driver = Get-PrinterDriver | Where-Object { $_.Name -eq $Name -and $_.PrinterEnvironment -eq 'Windows x64' } | Select-Object -First 1
    if (-not $driver) { return $null }
    $version = [uint64]$driver.DriverVersion
    $catalog = Get-AlleRoCatalogPath $driver.InfPath
    $signature = Get-AuthenticodeSignature -LiteralPath $catalog
    [ordered]@{
        schemaVersion = 1; driverName = $driver.Name; manufacturer = $driver.Manufacturer
        driverVersion = (48, 32, 16, 0 | ForEach-Object { ($version -shr $_) -band 0xFFFF }) -join '.'
        environment = $driver.PrinterEnvironment; infSha256 = Get-AlleRoHash $driver.InfPath; catalogSha256 = Get-AlleRoHash $catalog
        catalogPublisher = [string]$signature.SignerCertificate.Subject; signed = $signature.Status -eq 'Valid'
    }
}

# DRIVER_STAGED when the installed driver equals the reference field for field; another version is
# DRIVER_VERSION_MISMATCH, and the same version with other files or publisher needs local review.
function Compare-AlleRoDriver($Installed, $Reference) {
    if ($Installed.driverVersion -cne $Reference.driverVersion) { return 'DRIVER_VERSION_MISMATCH' }
    foreach ($field in $Installed.Keys) { if ($Installed[$field] -cne $Reference.$field) { return 'DRIVER_LOCAL_REVIEW_REQUIRED' } }
    'DRIVER_STAGED'
}
