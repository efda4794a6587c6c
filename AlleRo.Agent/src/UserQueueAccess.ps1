# Shared by the agent's printer scripts, which run joined after it in one Windows PowerShell 5.1
# process: the JSON input on standard input, exactly one JSON result on standard output, failure
# with a code the agent knows, AlleRo's queues found by their marker, and a queue's settings and
# access. It defines only; the script after it acts.
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'

# Throws a code that Invoke-AlleRo reports as it is.
function Stop-AlleRo([string]$Code) { throw ('ALLERO:' + $Code) }

# Non-ASCII is escaped, so the agent reads the same text whatever the console code page.
function Write-AlleRoJson($Value) {
    $json = ConvertTo-Json -InputObject $Value -Depth 5 -Compress
    [Console]::Out.Write([regex]::Replace($json, '[^\u0000-\u007F]', { param($m) '\u{0:x4}' -f [int][char]$m.Value }))
}

# Runs the action on the input. Success writes $AlleRoResult (ok and what the action added) and
# exits 0. A failure writes ok false with the code of Stop-AlleRo, else the code of the step that
# failed ($AlleRoCode) and the error code that Windows gave, and exits 1.
function Invoke-AlleRo([scriptblock]$Action) {
    $script:AlleRoResult = [ordered]@{ ok = $true }
    $script:AlleRoCode = 'INSTALL_FAILED'
    try { $null = & $Action ([Console]::In.ReadToEnd() | ConvertFrom-Json) }
    catch {
        $failure = [ordered]@{ ok = $false; code = $script:AlleRoCode }
        $exception = $_.Exception
        if ($exception.Message -match '^ALLERO:([A-Z0-9_]+)$') { $failure.code = $Matches[1] }
        else {
            $native = $exception.HResult
            if ($exception.PSObject.Properties['ErrorData'] -and $exception.ErrorData -and $exception.ErrorData.CimInstanceProperties['error_Code']) { $native = $exception.ErrorData.CimInstanceProperties['error_Code'].Value }
            # HResults of the .NET runtime itself (facility 0x13) are not Windows codes.
            if ($native -and ([long]$native -band 0xFFFF0000L) -ne 0x80130000L) { $failure.nativeCode = [uint32]([long]$native -band 0xFFFFFFFFL) }
        }
        Write-AlleRoJson $failure
        exit 1
    }
    Write-AlleRoJson $script:AlleRoResult
    exit 0
}

# Queue names compare without case, as Windows does, and wildcard characters stay literal.
function Get-AlleRoQueue([string]$Name) { Get-Printer | Where-Object { $_.Name -eq $Name } | Select-Object -First 1 }

# A queue is AlleRo's only when its Comment is exactly the marker.
function Assert-AlleRoMarker($Queue, [string]$Marker) { if (-not $Queue -or $Queue.Comment -cne $Marker) { Stop-AlleRo 'QUEUE_CONFLICT' } }

# A null SDDL leaves the queue's access as it is.
function Set-AlleRoPermission($Queue, $Sddl) {
    if ($null -eq $Sddl) { return }
    $script:AlleRoCode = 'CONFIG_FAILED'
    $Queue | Set-Printer -PermissionSDDL $Sddl
}

# What every install sets on its queue: the marker as Comment, duplex mode, colour and access.
function Set-AlleRoQueue($Plan) {
    $script:AlleRoCode = 'CONFIG_FAILED'
    $queue = Get-AlleRoQueue $Plan.queueName
    $queue | Set-Printer -Comment $Plan.marker
    Set-PrintConfiguration -PrinterName $queue.Name -DuplexingMode $Plan.duplex -Color $Plan.color
    Set-AlleRoPermission $queue $Plan.permissionSddl
}
