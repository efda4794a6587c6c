# Reviewed manufacturer drivers and their queues, by the input's action: inspect, check and stage a
# driver, and apply or verify a queue on that driver and its own Standard TCP/IP port. Runs after
# DriverReference.ps1 and UserQueueAccess.ps1.
Invoke-AlleRo {
    param($P)
    switch ($P.action) {
        'driver-inspect' {
            $reference = Get-AlleRoDriverReference $P.driverName
            if (-not $reference) { Stop-AlleRo 'DRIVER_NOT_STAGED' }
            $AlleRoResult.reference = $reference
        }
        'driver-check' {
            $installed = Get-AlleRoDriverReference $P.driver.driverName
            if (-not $installed) { $AlleRoResult.code = 'DRIVER_ABSENT'; break }
            # Every outcome is an answer: the agent decides what a mismatch means.
            $AlleRoResult.code = Compare-AlleRoDriver $installed $P.driver
        }
        'driver-stage' {
            $catalog = Get-AlleRoCatalogPath $P.infPath
            $signature = Get-AuthenticodeSignature -LiteralPath $catalog
            if ((Get-AlleRoHash $P.infPath) -cne $P.driver.infSha256 -or (Get-AlleRoHash $catalog) -cne $P.driver.catalogSha256 -or $signature.Status -ne 'Valid' -or $signature.SignerCertificate.Subject -cne $P.driver.catalogPublisher) { Stop-AlleRo 'DRIVER_SIGNATURE_INVALID' }
            # Windows protected print mode admits no manufacturer driver.
            $policy = Get-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows NT\Printers\WPP' -ErrorAction SilentlyContinue
            if ($policy -and $policy.WindowsProtectedPrintGroupPolicyState -eq 1) { Stop-AlleRo 'PROTECTED_PRINT_MODE' }
            $script:AlleRoCode = 'DRIVER_STAGE_FAILED'
            $null = & (Join-Path $env:windir 'System32\pnputil.exe') /add-driver $P.infPath
            if ($LASTEXITCODE -notin 0, 3010) { Stop-AlleRo 'DRIVER_STAGE_FAILED' }
            Add-PrinterDriver -Name $P.driver.driverName
            $installed = Get-AlleRoDriverReference $P.driver.driverName
            if (-not $installed -or (Compare-AlleRoDriver $installed $P.driver) -ne 'DRIVER_STAGED') { Stop-AlleRo 'DRIVER_STAGE_FAILED' }
            $AlleRoResult.reference = $installed
        }
        'apply' {
            $installed = Get-AlleRoDriverReference $P.driver.driverName
            if (-not $installed) { Stop-AlleRo 'DRIVER_NOT_STAGED' }
            $match = Compare-AlleRoDriver $installed $P.driver
            if ($match -ne 'DRIVER_STAGED') { Stop-AlleRo $match }
            $port = Get-PrinterPort | Where-Object { $_.Name -eq $P.portName }
            if (-not $port) { Add-PrinterPort -Name $P.portName -PrinterHostAddress $P.address -PortNumber 9100 }
            elseif ($port.PrinterHostAddress -ne $P.address -or $port.PortNumber -ne 9100) { Stop-AlleRo 'QUEUE_CONFLICT' }
            $queue = Get-AlleRoQueue $P.queueName
            if (-not $queue) { Add-Printer -Name $P.queueName -DriverName $P.driver.driverName -PortName $P.portName }
            else {
                Assert-AlleRoMarker $queue $P.marker
                if ($queue.DriverName -ne $P.driver.driverName -or $queue.PortName -ne $P.portName) { $queue | Set-Printer -DriverName $P.driver.driverName -PortName $P.portName }
            }
            Set-AlleRoQueue $P
        }
        'verify-test' {
            $queue = Get-AlleRoQueue $P.queueName
            Assert-AlleRoMarker $queue $P.marker
            $port = Get-PrinterPort | Where-Object { $_.Name -eq $P.portName }
            if ($queue.DriverName -ne $P.driver.driverName -or $queue.PortName -ne $P.portName -or -not $port -or $port.PrinterHostAddress -ne $P.address) { Stop-AlleRo 'QUEUE_CONFLICT' }
        }
        default { Stop-AlleRo 'INSTALL_FAILED' }
    }
}
