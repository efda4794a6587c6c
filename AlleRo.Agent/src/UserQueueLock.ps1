# Narrows or closes user access to one AlleRo queue. A missing queue has no access left to close;
# an existing one must carry the marker and the expected driver before its SDDL is replaced. Runs
# after UserQueueAccess.ps1.
Invoke-AlleRo {
    param($P)
    $queue = Get-AlleRoQueue $P.queueName
    if (-not $queue) { return }
    Assert-AlleRoMarker $queue $P.marker
    if ($queue.DriverName -ne $P.driverName) { Stop-AlleRo 'QUEUE_CONFLICT' }
    Set-AlleRoPermission $queue $P.permissionSddl
}
