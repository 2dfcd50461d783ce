# Obbera Clean's cleaning logic, dot-sourced by PCCleaner.ps1 and Widget.ps1 from their own folder.
# Each search gives objects with Kind, Path and Size (bytes); Remove-CleanupFiles removes a list of paths
# and writes the cleanup history, cleanup-log.txt, beside this file.

$CleanupLog = Join-Path $PSScriptRoot 'cleanup-log.txt'

function Get-FilesBelow([string]$Folder) {
    Get-ChildItem -LiteralPath $Folder -File -Recurse -Force -ErrorAction SilentlyContinue
}

function New-FoundFile([string]$Kind, $File) {
    [pscustomobject]@{ Kind = $Kind; Path = $File.FullName; Size = $File.Length }
}

# Junk: every file in the user's temp folder, subfolders included.
function Find-JunkFiles([string]$Folder = [IO.Path]::GetTempPath()) {
    Get-FilesBelow $Folder | ForEach-Object { New-FoundFile 'Junk' $_ }
}

# Duplicates: files of the same size and the same SHA-256 content. The oldest copy of each set is kept,
# every other copy is listed.
function Find-DuplicateFiles([string]$Folder) {
    Get-FilesBelow $Folder | Group-Object Length | Where-Object Count -gt 1 | ForEach-Object {
        $_.Group | Group-Object { (Get-FileHash -LiteralPath $_.FullName -Algorithm SHA256).Hash } |
            Where-Object Count -gt 1 | ForEach-Object {
                $_.Group | Sort-Object LastWriteTime | Select-Object -Skip 1 | ForEach-Object { New-FoundFile 'Duplicate' $_ }
            }
    }
}

# Old files: files not written to for 180 days.
function Find-OldFiles([string]$Folder) {
    $line = (Get-Date).AddDays(-180)
    Get-FilesBelow $Folder | Where-Object LastWriteTime -lt $line | ForEach-Object { New-FoundFile 'Old' $_ }
}

# Removes the files; one that is gone or in use is passed over. Adds one line to the history.
function Remove-CleanupFiles([string[]]$Path) {
    $count = 0
    $bytes = 0
    foreach ($file in $Path) {
        try {
            $size = (Get-Item -LiteralPath $file -Force -ErrorAction Stop).Length
            Remove-Item -LiteralPath $file -Force -ErrorAction Stop
            $count++
            $bytes += $size
        } catch { }
    }
    Add-Content -LiteralPath $CleanupLog -Value ('{0:yyyy-MM-dd HH:mm}  {1} files  {2} freed' -f (Get-Date), $count, (Format-Size $bytes))
    [pscustomobject]@{ Count = $count; Bytes = $bytes }
}

# The history: the log's lines, oldest first.
function Get-CleanupHistory {
    if (Test-Path -LiteralPath $CleanupLog) { Get-Content -LiteralPath $CleanupLog }
}

function Format-Size([double]$Bytes) {
    if ($Bytes -ge 1GB) { return '{0:N1} GB' -f ($Bytes / 1GB) }
    if ($Bytes -ge 1MB) { return '{0:N1} MB' -f ($Bytes / 1MB) }
    if ($Bytes -ge 1KB) { return '{0:N1} KB' -f ($Bytes / 1KB) }
    '{0} bytes' -f $Bytes
}
