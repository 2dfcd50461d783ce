# Runs the Pester tests in this folder; exits with the number of failed tests.
Import-Module (Join-Path $HOME '.nuget/packages/pester/5.7.1/tools/Pester.psd1')
$config = New-PesterConfiguration
$config.Run.Path = $PSScriptRoot
$config.Run.PassThru = $true
$config.Output.Verbosity = 'Detailed'
$result = Invoke-Pester -Configuration $config
'{0} passed, {1} failed' -f $result.PassedCount, $result.FailedCount
exit $result.FailedCount
