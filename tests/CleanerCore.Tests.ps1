# The cleaner's core on folders and files that the tests make. The core is copied into the test drive, as
# the launcher copies it into the app folder, so that its cleanup-log.txt is written there.
BeforeAll {
    Copy-Item (Join-Path $PSScriptRoot '../src/ObberaClean/CleanerCore.ps1') $TestDrive
    . (Join-Path $TestDrive 'CleanerCore.ps1')

    function New-TestFile([string]$Path, [string]$Text, [int]$DaysOld = 0) {
        $file = New-Item -ItemType File -Path (Join-Path $TestDrive $Path) -Value $Text -Force
        $file.LastWriteTime = (Get-Date).AddDays(-$DaysOld)
        $file.FullName
    }
}

Describe 'CleanerCore' {
    It 'finds junk, duplicates and old files, and not a file of none' {
        $junk = New-TestFile 'find/temp/sub/setup.tmp' 'junk'
        $null = New-TestFile 'find/folder/report.txt' 'the same text' 10
        $copy = New-TestFile 'find/folder/copies/report (1).txt' 'the same text' 5
        $old = New-TestFile 'find/folder/old.txt' 'old' 200
        $plain = New-TestFile 'find/folder/plain.txt' 'plain'

        $found = @(Find-JunkFiles (Join-Path $TestDrive 'find/temp')) + @(Find-DuplicateFiles (Join-Path $TestDrive 'find/folder')) +
            @(Find-OldFiles (Join-Path $TestDrive 'find/folder'))
        $found | ForEach-Object { '{0} {1} {2}' -f $_.Kind, $_.Path, $_.Size } |
            Should -Be "Junk $junk 4", "Duplicate $copy 13", "Old $old 3"
        $found.Path | Should -Not -Contain $plain
    }

    It 'removes the files, gives their count and size, and adds one line to the history' {
        $first = New-TestFile 'clean/a.txt' '12345'
        $second = New-TestFile 'clean/b.txt' '1234567890'
        $before = @(Get-CleanupHistory).Count

        $result = Remove-CleanupFiles -Path $first, $second
        $result.Count | Should -Be 2
        $result.Bytes | Should -Be 15
        $first, $second | Test-Path | Should -Be $false, $false
        @(Get-CleanupHistory).Count | Should -Be ($before + 1)
    }

    Context 'rules' {
        It 'takes duplicates by content, not by name or size alone' {
            $null = New-TestFile 'same-name/one/notes.txt' 'first'
            $null = New-TestFile 'same-name/two/notes.txt' 'other text'
            $null = New-TestFile 'same-name/abc.txt' 'abc'
            $null = New-TestFile 'same-name/xyz.txt' 'xyz'
            Find-DuplicateFiles (Join-Path $TestDrive 'same-name') | Should -BeNullOrEmpty
        }

        It 'takes old files by the 180-day line' {
            $old = New-TestFile 'age/181.txt' 'old' 181
            $null = New-TestFile 'age/179.txt' 'recent' 179
            (Find-OldFiles (Join-Path $TestDrive 'age')).Path | Should -Be $old
        }

        It 'passes over a file that is already gone and removes the others' {
            $kept = New-TestFile 'gone/present.txt' 'here'
            $result = Remove-CleanupFiles -Path (Join-Path $TestDrive 'gone/missing.txt'), $kept
            $result.Count | Should -Be 1
            Test-Path $kept | Should -BeFalse
        }
    }
}
