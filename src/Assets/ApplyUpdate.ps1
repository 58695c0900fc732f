# Apply helper of the launcher's update: once the launcher has exited, moves the staged files into
# place, deletes what the new version dropped, writes the install record and removes the staging
# folder. Runs under Windows PowerShell and PowerShell 7.
param([string]$GameRoot, [string]$LauncherRoot, [string]$Stage)
$ErrorActionPreference = 'Stop'
$plan = Get-Content -Raw -LiteralPath (Join-Path $Stage 'plan.json') | ConvertFrom-Json

# The launcher's executable is noted first, so it can be started again after the update.
$launcher = Get-Process -Id $plan.parentPid -ErrorAction SilentlyContinue
$executable = $null
if ($launcher) {
    $executable = $launcher.Path
    $launcher.WaitForExit()
}

function Copy-Staged([string]$From, [string]$To, $Paths) {
    foreach ($path in $Paths) {
        $target = Join-Path $To $path
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
        Copy-Item -LiteralPath (Join-Path $From $path) -Destination $target -Force
    }
}

Copy-Staged (Join-Path $Stage 'files') $GameRoot $plan.files
Copy-Staged (Join-Path $Stage 'launcher') $LauncherRoot $plan.launcherFiles
foreach ($path in $plan.deletes) {
    Remove-Item -LiteralPath (Join-Path $GameRoot $path) -Force -ErrorAction SilentlyContinue
}
Copy-Item -LiteralPath (Join-Path $Stage 'manifest.json') -Destination (Join-Path $GameRoot '.evderix-installed.json') -Force
Remove-Item -LiteralPath (Join-Path $GameRoot '.evderix-update-staging') -Recurse -Force
if ($plan.restartLauncher -and $executable) {
    Start-Process -FilePath $executable
}
