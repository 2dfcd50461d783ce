# Obbera Clean: the desktop widget, started by "Obbera Clean.exe /widget". While it runs it holds the mutex
# Local\ObberaClean.Widget; Setup sets the event Local\ObberaClean.Widget.Quit to close it and waits for
# the mutex to go.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName PresentationFramework, PresentationCore, WindowsBase

$created = $false
$mutex = [Threading.Mutex]::new($true, 'Local\ObberaClean.Widget', [ref]$created)
if (-not $created) {
    # Another widget is running.
    $mutex.Dispose()
    return
}
$quit = [Threading.EventWaitHandle]::new($false, 'ManualReset', 'Local\ObberaClean.Widget.Quit')
try {
    . (Join-Path $PSScriptRoot 'CleanerCore.ps1')
    $window = [Windows.Markup.XamlReader]::Parse([IO.File]::ReadAllText((Join-Path $PSScriptRoot 'Widget.xaml')))
    $window.Icon = [Windows.Media.Imaging.BitmapFrame]::Create([Uri](Join-Path $PSScriptRoot 'app.ico'))
    $txtJunk = $window.FindName('txtJunk')

    function Show-Junk {
        $junk = @(Find-JunkFiles)
        $txtJunk.Text = '{0} junk files, {1}' -f $junk.Count, (Format-Size ($junk | Measure-Object Size -Sum).Sum)
    }

    # DragMove throws when the left button is no longer down, so the exception is ignored.
    $window.Add_MouseLeftButtonDown({ try { $window.DragMove() } catch { } })
    $window.FindName('btnClose').Add_Click({ $window.Close() })
    $window.FindName('btnOpen').Add_Click({ Start-Process -FilePath $env:PCCLEANER_EXE })

    $quitTimer = New-Object Windows.Threading.DispatcherTimer
    $quitTimer.Interval = [TimeSpan]::FromMilliseconds(500)
    $quitTimer.Add_Tick({ if ($quit.WaitOne(0)) { $window.Close() } })
    $quitTimer.Start()
    $junkTimer = New-Object Windows.Threading.DispatcherTimer
    $junkTimer.Interval = [TimeSpan]::FromMinutes(5)
    $junkTimer.Add_Tick({ Show-Junk })
    $junkTimer.Start()

    Show-Junk
    $window.ShowDialog() | Out-Null
} finally {
    $quit.Dispose()
    $mutex.ReleaseMutex()
    $mutex.Dispose()
}
