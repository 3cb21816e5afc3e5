# The NLM licence server: the Windows services that run lmgrd.exe, their start, stop and restart,
# the first start from a network licence, and LMTOOLS.

$script:NlmServiceName = 'AdskNlmServer'

function Get-AdskLicenseServers {
    foreach ($service in Get-CimInstance -ClassName Win32_Service) {
        if ($service.PathName -notmatch '^\s*"?((?:[^"]*\\)?lmgrd\.exe)"?(\s.*)?$') { continue }
        $target = $Matches[1]; $arguments = "$($Matches[2])"
        $issue = ''
        if (-not (Test-Path -LiteralPath $target)) { $issue = 'Не найден lmgrd.exe.' }
        elseif ($service.StartMode -eq 'Disabled') { $issue = 'Служба отключена.' }
        elseif ($arguments -match '-c\s+(?:"([^"]+)"|(\S+))') {
            $license = if ($Matches[1]) { $Matches[1] } else { $Matches[2] }
            if (-not (Test-Path -LiteralPath $license)) { $issue = "Не найден файл лицензии $license." }
        }
        [pscustomobject]@{ Name = $service.Name; Target = $target; DisplayName = $service.DisplayName; State = $service.State; Issue = $issue }
    }
}

function Wait-AdskService([string]$Name, [string]$State, [int]$Seconds = 60) {
    $deadline = (Get-Date).AddSeconds($Seconds)
    while ((Get-Service -Name $Name).Status -ne $State) {
        if ((Get-Date) -gt $deadline) { throw "Служба $Name не перешла в состояние $State за $Seconds с." }
        Start-Sleep -Milliseconds 500
    }
}

function Invoke-AdskLicenseServer {
    param([string]$Name, [string]$ExpectedTarget, [ValidateSet('Start', 'Stop', 'Restart')][string]$Action)
    $server = @(Get-AdskLicenseServers | Where-Object { $_.Name -eq $Name -and $_.Target -eq $ExpectedTarget })
    if ($server.Count -ne 1) { throw 'Служба сервера лицензий изменилась. Обновите список.' }
    if ($server[0].Issue) { throw "Службой $Name нельзя управлять: $($server[0].Issue)" }
    Notify "$(@{ Start = 'Запуск'; Stop = 'Остановка'; Restart = 'Перезапуск' }[$Action]) службы $Name…"
    switch ($Action) {
        'Start' { Start-Service -Name $Name }
        'Stop' { Stop-Service -Name $Name -Force }
        'Restart' { Restart-Service -Name $Name -Force }
    }
    $state = if ($Action -eq 'Stop') { 'Stopped' } else { 'Running' }
    Wait-AdskService $Name $state
    "Служба ${Name}: $(if ($state -eq 'Running') { 'работает' } else { 'остановлена' })."
}

# The installed NLM folders that hold lmgrd.exe.
function Get-AdskNlmFolders {
    foreach ($entry in Get-AdskLicensingProducts 'NLM') {
        if ($entry.InstallLocation -and (Test-Path -LiteralPath (Join-Path $entry.InstallLocation 'lmgrd.exe'))) { $entry.InstallLocation }
    }
}

function Get-AdskFirstStartLicense {
    $folders = @(Get-AdskNlmFolders) + (Join-Path $env:USERPROFILE 'Downloads')
    $folders | Where-Object { Test-Path -LiteralPath $_ } | ForEach-Object { Get-ChildItem -Path (Join-Path $_ '*') -Include *.lic, *.dat -File } |
        ForEach-Object FullName | Select-Object -Unique
}

function Invoke-AdskFirstStart {
    [CmdletBinding(DefaultParameterSetName = 'Path')]
    param([Parameter(ParameterSetName = 'Path', Mandatory)][string]$LicensePath, [Parameter(ParameterSetName = 'Bytes', Mandatory)][byte[]]$LicenseBytes)
    if ($PSCmdlet.ParameterSetName -eq 'Path') { $LicenseBytes = [IO.File]::ReadAllBytes((Convert-Path -LiteralPath $LicensePath)) }
    $text = [Text.Encoding]::ASCII.GetString($LicenseBytes)
    if ($text -notmatch '(?m)^\s*SERVER\s') { throw 'Это не сетевая лицензия: в файле нет строки SERVER.' }
    if ($text -notmatch '(?m)^\s*(VENDOR|DAEMON)\s+adskflex\b') { throw 'Это не сетевая лицензия Autodesk: в файле нет производителя adskflex.' }
    $folders = @(Get-AdskNlmFolders)
    if ($folders.Count -ne 1) { throw 'Не найден установленный NLM с lmgrd.exe.' }
    if (Get-Service -Name $script:NlmServiceName -ErrorAction SilentlyContinue) { throw "Служба $script:NlmServiceName уже существует." }
    $lmgrd = Join-Path $folders[0] 'lmgrd.exe'
    $license = Join-Path $folders[0] 'adsk_server.lic'
    $log = Join-Path $folders[0] 'debug.log'
    [IO.File]::WriteAllBytes($ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($license), $LicenseBytes)
    "Лицензия записана: $license"
    $null = New-Service -Name $script:NlmServiceName -BinaryPathName "`"$lmgrd`" -c `"$license`" -l `"$log`"" -DisplayName 'Autodesk Network License Manager' -StartupType Automatic
    Notify "Создана служба $script:NlmServiceName, запускаем сервер…"
    Start-Service -Name $script:NlmServiceName
    Wait-AdskService $script:NlmServiceName 'Running'
    "Сервер лицензий запущен: служба $script:NlmServiceName работает и запускается вместе с Windows."
}

function Get-AdskLmtoolsPath {
    foreach ($folder in Get-AdskNlmFolders) {
        $path = Join-Path $folder 'lmtools.exe'
        if (Test-Path -LiteralPath $path) { (Get-Item -LiteralPath $path).FullName }
    }
}

function Start-AdskLmtools {
    param([string]$ExpectedTarget)
    $paths = @(Get-AdskLmtoolsPath)
    if ($paths.Count -ne 1) { throw "LMTOOLS не найдена или найдена не одна: $($paths.Count)." }
    if ($ExpectedTarget -and $paths[0] -ne $ExpectedTarget) { throw 'Путь LMTOOLS изменился. Повторите действие.' }
    Notify (Assert-AdskSignature $paths[0])
    $null = Start-Process -FilePath $paths[0] -Wait -PassThru
    'LMTOOLS закрыта.'
}
