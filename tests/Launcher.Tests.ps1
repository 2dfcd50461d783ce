# The launcher as a user runs it: the built "Obbera Clean.exe" under Mono through stubs/start.sh, with
# XDG_DATA_HOME, which Mono takes for LocalApplicationData, pointed at a fresh folder.
BeforeAll {
    $root = Split-Path $PSScriptRoot
    $source = Join-Path $root 'src/ObberaClean'
    $files = 'PCCleaner.ps1', 'CleanerCore.ps1', 'MainWindow.xaml', 'app.ico', 'app-bg.jpg', 'Widget.ps1', 'Widget.xaml'
    $dataHome = $env:XDG_DATA_HOME

    # Runs the launcher and gives what the PowerShell it started printed.
    function Start-Launcher([string]$DataFolder) {
        $env:XDG_DATA_HOME = $DataFolder
        (& bash (Join-Path $root 'stubs/start.sh') @args 2>&1) -join "`n"
    }
}

AfterAll {
    $env:XDG_DATA_HOME = $dataHome
}

Describe 'Obbera Clean.exe' {
    It 'copies its seven files and runs PCCleaner.ps1, or Widget.ps1 with /widget' {
        $data = Join-Path $TestDrive 'start'
        $output = Start-Launcher $data
        $app = Join-Path $data 'ObberaClean/app'
        foreach ($file in $files) {
            (Get-FileHash (Join-Path $app $file)).Hash | Should -Be (Get-FileHash (Join-Path $source $file)).Hash
        }
        $output | Should -Match ([regex]::Escape((Join-Path $app 'PCCleaner.ps1')))
        $output | Should -Not -Match 'Widget\.ps1'

        $output = Start-Launcher $data /widget
        $output | Should -Match ([regex]::Escape((Join-Path $app 'Widget.ps1')))
        $output | Should -Not -Match 'PCCleaner\.ps1'
    }

    It 'writes back a copy changed by hand and leaves a matching one untouched' {
        $data = Join-Path $TestDrive 'rewrite'
        Start-Launcher $data | Out-Null
        $app = Join-Path $data 'ObberaClean/app'
        Add-Content (Join-Path $app 'Widget.xaml') '<!-- changed -->'
        $untouched = Get-Item (Join-Path $app 'PCCleaner.ps1')
        $untouched.LastWriteTime = [datetime]'2001-01-01'

        Start-Launcher $data | Out-Null
        (Get-FileHash (Join-Path $app 'Widget.xaml')).Hash | Should -Be (Get-FileHash (Join-Path $source 'Widget.xaml')).Hash
        (Get-Item (Join-Path $app 'PCCleaner.ps1')).LastWriteTime | Should -Be ([datetime]'2001-01-01')
    }
}
