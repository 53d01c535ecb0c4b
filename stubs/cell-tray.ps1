# Stand-in for the cell tray: holds the instance's mutex, logs its start to cell-tray.log beside it,
# then waits until it is ended. No events, no dashboard and no cell of its own.
param([switch]$OpenDashboard, [switch]$Activate, [switch]$NoStart)
Add-Type -Path (Join-Path $PSScriptRoot 'Launcher.dll')
$name = [Launcher]::InstanceName()
$mutex = [System.Threading.Mutex]::new($true, $name)
Add-Content (Join-Path $PSScriptRoot 'cell-tray.log') "$PID $name OpenDashboard=$OpenDashboard Activate=$Activate NoStart=$NoStart"
while ($true) { Start-Sleep -Seconds 60 }
