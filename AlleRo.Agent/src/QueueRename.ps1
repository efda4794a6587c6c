# Renames an AlleRo queue in place, by the input's action: inspect the source queue before a
# rename, tell whether the rename already took effect, and rename. It runs alone, so it reads its
# own JSON input and writes its own JSON result: ok true, or ok false with QUEUE_CONFLICT, or
# RENAME_FAILED when Windows refused the rename itself.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$code = 'QUEUE_CONFLICT'
$result = [ordered]@{ ok = $true }

function Get-RenameQueue([string]$Name) { Get-Printer | Where-Object { $_.Name -eq $Name } | Select-Object -First 1 }

# The queue exists and carries the marker, the driver and, when one is given, the port.
function Test-RenameQueue($Queue, [string]$Marker, [string]$Driver, $Port) { [bool]($Queue -and $Queue.Comment -ceq $Marker -and $Queue.DriverName -eq $Driver -and ($null -eq $Port -or $Queue.PortName -eq $Port)) }

function Write-RenameJson($Value) {
    $json = ConvertTo-Json -InputObject $Value -Depth 4 -Compress
    [Console]::Out.Write([regex]::Replace($json, '[^\u0000-\u007F]', { param($m) '\u{0:x4}' -f [int][char]$m.Value }))
}

try {
    $P = [Console]::In.ReadToEnd() | ConvertFrom-Json
    switch ($P.action) {
        'inspect' {
            $source = Get-RenameQueue $P.sourceName
            if ((Get-RenameQueue $P.queueName) -or -not (Test-RenameQueue $source $P.marker $P.driverName $null)) { throw 'QUEUE_CONFLICT' }
            $config = Get-PrintConfiguration -PrinterName $source.Name
            $result.source = [ordered]@{ queueName = $source.Name; driverName = $source.DriverName; portName = $source.PortName; color = [bool]$config.Color; duplex = [string]$config.DuplexingMode }
        }
        'state' {
            if (Test-RenameQueue (Get-RenameQueue $P.queueName) $P.marker $P.source.driverName $P.source.portName) { $result.renamed = $true }
            elseif (Test-RenameQueue (Get-RenameQueue $P.source.queueName) $P.marker $P.source.driverName $P.source.portName) { $result.renamed = $false }
            else { throw 'QUEUE_CONFLICT' }
        }
        'rename' {
            if ((Get-RenameQueue $P.queueName) -or -not (Test-RenameQueue (Get-RenameQueue $P.source.queueName) $P.marker $P.source.driverName $P.source.portName)) { throw 'QUEUE_CONFLICT' }
            $code = 'RENAME_FAILED'
            Rename-Printer -Name $P.source.queueName -NewName $P.queueName
        }
        default { throw 'QUEUE_CONFLICT' }
    }
}
catch {
    $failure = [ordered]@{ ok = $false; code = $code }
    # Windows' own error code, when the rename itself failed: the CIM error's error_Code, as
    # Invoke-AlleRo takes it, and no HResult of the .NET runtime itself (facility 0x13).
    $exception = $_.Exception; $native = $exception.HResult
    if ($exception.PSObject.Properties['ErrorData'] -and $exception.ErrorData -and $exception.ErrorData.CimInstanceProperties['error_Code']) { $native = $exception.ErrorData.CimInstanceProperties['error_Code'].Value }
    if ($code -eq 'RENAME_FAILED' -and $native -and ([long]$native -band 0xFFFF0000L) -ne 0x80130000L) { $failure.nativeCode = [uint32]([long]$native -band 0xFFFFFFFFL) }
    Write-RenameJson $failure
    exit 1
}
Write-RenameJson $result
exit 0
