# Obbera Clean: the cleaner window. The launcher starts it with Windows PowerShell (-STA) from the app
# folder that holds this script, CleanerCore.ps1, MainWindow.xaml and the art.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName PresentationFramework, PresentationCore, WindowsBase
. (Join-Path $PSScriptRoot 'CleanerCore.ps1')

$window = [Windows.Markup.XamlReader]::Parse([IO.File]::ReadAllText((Join-Path $PSScriptRoot 'MainWindow.xaml')))
$window.Icon = [Windows.Media.Imaging.BitmapFrame]::Create([Uri](Join-Path $PSScriptRoot 'app.ico'))
$background = New-Object Windows.Media.ImageBrush (New-Object Windows.Media.Imaging.BitmapImage ([Uri](Join-Path $PSScriptRoot 'app-bg.jpg')))
$background.Stretch = 'UniformToFill'
$window.Background = $background

$txtFolder = $window.FindName('txtFolder')
$lstFiles = $window.FindName('lstFiles')
$txtSummary = $window.FindName('txtSummary')
$lstHistory = $window.FindName('lstHistory')
$txtFolder.Text = Join-Path ([Environment]::GetFolderPath('UserProfile')) 'Downloads'

function Show-Message([string]$Text) {
    [Windows.MessageBox]::Show($window, $Text, 'Obbera Clean') | Out-Null
}

function Show-Scan {
    $folder = $txtFolder.Text.Trim()
    if (-not $folder -or -not (Test-Path -LiteralPath $folder -PathType Container)) {
        Show-Message 'Please enter a folder to scan.'
        return
    }
    $found = @(Find-JunkFiles) + @(Find-DuplicateFiles $folder) + @(Find-OldFiles $folder)
    $lstFiles.ItemsSource = @($found | Select-Object Kind, Path, Size, @{ Name = 'Shown'; Expression = { Format-Size $_.Size } })
    $txtSummary.Text = '{0} files found, {1} in all' -f $found.Count, (Format-Size ($found | Measure-Object Size -Sum).Sum)
}

function Show-History {
    $lines = @(Get-CleanupHistory)
    [array]::Reverse($lines)
    $lstHistory.ItemsSource = $lines
}

$window.FindName('btnScan').Add_Click({ Show-Scan })
$window.FindName('btnClean').Add_Click({
    $selected = @($lstFiles.SelectedItems)
    if ($selected.Count -eq 0) {
        Show-Message 'Select the files to remove first.'
        return
    }
    $result = Remove-CleanupFiles -Path ($selected | ForEach-Object Path)
    Show-Message ('{0} files removed, {1} freed.' -f $result.Count, (Format-Size $result.Bytes))
    Show-History
    Show-Scan
})

Show-History
$window.ShowDialog() | Out-Null
