# Stand-in for the package's installer. It installs the package's observer into the runtime folder of the
# data folder and starts it there in place of the scheduled task, which is not on this machine. It prints
# the lines that the launcher reads: STOPPED|pid|path and INSTALLED|path|version.
$ErrorActionPreference = 'Stop'
try {
    $data = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'GARLEVO_AI'
    $runtime = Join-Path $data 'runtime'
    $installed = Join-Path $runtime 'AI_Observer.exe'
    $dist = Join-Path $PSScriptRoot 'AI_Observer.dist'
    # Every running copy is stopped, the installed one too, so that its file can be overwritten.
    foreach ($observer in Get-Process -Name 'AI_Observer', 'AI_Observer.exe' -ErrorAction SilentlyContinue) {
        $path = $observer.Path
        Stop-Process -Id $observer.Id -Force
        $observer.WaitForExit()
        if ($path -ne $installed) {
            "STOPPED|$($observer.Id)|$path"
        }
    }
    New-Item -ItemType Directory -Force -Path $runtime | Out-Null
    Copy-Item -Path (Join-Path $dist '*') -Destination $runtime -Recurse -Force
    Copy-Item -Path (Join-Path $PSScriptRoot 'guard_models.xagm') -Destination $runtime -Force
    $version = (Get-Item (Join-Path $runtime 'AI_Observer.dll')).VersionInfo.FileVersion
    # The observer must hold none of this script's output pipes, or the launcher waits for it to end.
    $start = [Diagnostics.ProcessStartInfo]::new($installed)
    $start.WorkingDirectory = $runtime
    $start.RedirectStandardOutput = $true
    $start.RedirectStandardError = $true
    [Diagnostics.Process]::Start($start) | Out-Null
    "INSTALLED|$installed|$version"
}
catch {
    [Console]::Error.WriteLine("Install failed: " + $_.Exception.Message)
    exit 1
}
