# The vendor's products, found through the uninstall entries (64- and 32-bit views, the current
# profile and the other loaded profiles), and their removal with their own uninstallers.

$script:Vendor = 'Autodesk'
$script:UninstallKeys = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall'
$script:UserUninstallKey = 'SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall'
# Shared components that products leave behind, removed after the products.
$script:ComponentPatterns = '*Licensing Service*', '*Network License Manager*', '*Autodesk Access*', '*Identity Manager*', '*Material Library*'
$script:GenuinePattern = '*Genuine Service*'

function Get-AdskUninstallEntries([string[]]$Keys = $script:UninstallKeys) {
    foreach ($key in $Keys) {
        if (-not (Test-Path $key)) { continue }
        Get-ItemProperty -Path (Join-Path $key '*') -ErrorAction SilentlyContinue |
            Where-Object { $_.Publisher -like "*$script:Vendor*" -and $_.DisplayName }
    }
}

function Get-CurrentUserSid {
    (whoami.exe /user /fo csv /nh | ConvertFrom-Csv -Header User, Sid).Sid
}

# MSI products through msiexec, others through their quiet uninstall command.
function Get-AdskUninstallCommand($Entry) {
    if ($Entry.WindowsInstaller -eq 1 -or $Entry.UninstallString -like 'MsiExec*') { return "msiexec.exe /x $($Entry.PSChildName) /qn /norestart" }
    if ($Entry.QuietUninstallString) { return $Entry.QuietUninstallString }
    $Entry.UninstallString
}

function New-ProductStep([int]$Phase, [string]$Kind, $Entry) {
    $target = if ($Entry.InstallLocation) { $Entry.InstallLocation } else { $Entry.PSChildName }
    [pscustomobject]@{ Phase = $Phase; Kind = $Kind; Name = $Entry.DisplayName; Target = $target
        Command = Get-AdskUninstallCommand $Entry; Key = $Entry.PSPath }
}

function Get-ProductSteps {
    foreach ($entry in Get-AdskUninstallEntries "HKCU:\$script:UserUninstallKey") { New-ProductStep 15 'ProductUser' $entry }
    if (-not (Get-PSDrive -Name HKU -ErrorAction SilentlyContinue)) { $null = New-PSDrive -Name HKU -PSProvider Registry -Root HKEY_USERS -Scope Script }
    $current = Get-CurrentUserSid
    foreach ($hive in Get-ChildItem 'HKU:\' | Where-Object { $_.PSChildName -match '^S-1-5-21-[\d-]+$' -and $_.PSChildName -ne $current }) {
        foreach ($entry in Get-AdskUninstallEntries "HKU:\$($hive.PSChildName)\$script:UserUninstallKey") {
            $step = New-ProductStep 15 'ProductOtherUser' $entry
            $step.Target = "HKU\$($hive.PSChildName)"
            $step
        }
    }
    foreach ($entry in Get-AdskUninstallEntries) {
        if ($entry.DisplayName -like $script:GenuinePattern) { New-ProductStep 90 'Product' $entry }
        elseif ($script:ComponentPatterns | Where-Object { $entry.DisplayName -like $_ }) { New-ProductStep 40 'Component' $entry }
        else { New-ProductStep 20 'Product' $entry }
    }
}

# Runs an uninstall command and waits; 0, 1605 (not installed), 1641 and 3010 (restart) are done.
function Invoke-AdskUninstall([string]$Command) {
    if ($Command -notmatch '^\s*(?:"([^"]+)"|(.+?\.exe)(?=\s|$))\s*(.*)$') { throw "Не удалось разобрать команду удаления: $Command" }
    $options = @{ FilePath = $(if ($Matches[1]) { $Matches[1] } else { $Matches[2] }); Wait = $true; PassThru = $true }
    if ($Matches[3]) { $options.ArgumentList = $Matches[3] }
    $process = Start-Process @options
    if ($process.ExitCode -notin 0, 1605, 1641, 3010) { throw "Деинсталлятор завершился с кодом $($process.ExitCode)." }
    "Удалено (код $($process.ExitCode))."
}

function Invoke-ProductStep($Step) {
    if (-not (Test-Path -LiteralPath $Step.Key)) { return 'Уже удалено.' }
    Invoke-AdskUninstall $Step.Command
}
