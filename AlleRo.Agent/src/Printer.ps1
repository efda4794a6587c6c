# AlleRo's driverless IPP queues, by the input's action: diagnose the print prerequisites, apply a
# plan, verify a queue before its test page, and remove a queue that carries its marker. Runs after
# UserQueueAccess.ps1.
Invoke-AlleRo {
    param($P)
    switch ($P.action) {
        'diagnose' {
            $add = Get-Command Add-Printer -ErrorAction SilentlyContinue
            $spooler = Get-Service Spooler -ErrorAction SilentlyContinue
            if (-not $add -or -not $add.Parameters.ContainsKey('IppURL') -or -not $spooler -or $spooler.Status -ne 'Running') { Stop-AlleRo 'UNSUPPORTED_OS' }
        }
        'apply' {
            $queue = Get-AlleRoQueue $P.queueName
            if ($queue) { Assert-AlleRoMarker $queue $P.marker }
            else { Add-Printer -Name $P.queueName -IppURL $P.ippUri }
            Set-AlleRoQueue $P
        }
        'verify-test' {
            $queue = Get-AlleRoQueue $P.queueName
            Assert-AlleRoMarker $queue $P.marker
            if ($queue.DriverName -ne 'Microsoft IPP Class Driver') { Stop-AlleRo 'QUEUE_CONFLICT' }
        }
        'remove' {
            # A missing or foreign queue is left alone; the assignment's own port goes once unused.
            $queue = Get-AlleRoQueue $P.queueName
            if ($queue -and $queue.Comment -ceq $P.marker) { $queue | Remove-Printer }
            $portName = 'AlleRo-' + $P.marker.Split(':')[1]
            if ((Get-PrinterPort | Where-Object { $_.Name -eq $portName }) -and -not (Get-Printer | Where-Object { $_.PortName -eq $portName })) { Remove-PrinterPort -Name $portName }
        }
        default { Stop-AlleRo 'INSTALL_FAILED' }
    }
}
