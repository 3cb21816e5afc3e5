# Diagnosis and repair of a stale RebootRequired marker: the key behind an installer's "An operating
# system restart is pending" after Windows has already been restarted.

$script:RebootRequiredKey = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired'

function Get-RestartDiagnosis {
    if (-not (Test-Path -LiteralPath $script:RebootRequiredKey)) {
        return [pscustomobject]@{ State = 'Absent'; Ready = $false; Stamp = [long]0
            Message = 'Маркер RebootRequired отсутствует: запрос перезагрузки исходит не от него.' }
    }
    $written = [CleanupApp.RegistryClock]::LastWrite((Get-Item -LiteralPath $script:RebootRequiredKey))
    $boot = (Get-CimInstance -ClassName Win32_OperatingSystem).LastBootUpTime.ToUniversalTime()
    $pending = @()
    if ($written -gt $boot) { $pending += 'маркер RebootRequired записан после последней загрузки Windows' }
    if (Test-Path -LiteralPath 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') {
        $pending += 'обслуживание компонентов Windows ждёт перезагрузки (RebootPending)'
    }
    $renames = Get-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue
    if ($renames -and @($renames.PendingFileRenameOperations | Where-Object { $_ }).Count -gt 0) {
        $pending += 'есть отложенные операции с файлами (PendingFileRenameOperations)'
    }
    $row = [pscustomobject]@{ State = 'Stale'; Ready = $true; Stamp = $written.ToFileTimeUtc()
        Message = "Маркер RebootRequired записан $($written.ToLocalTime()), до последней загрузки Windows $($boot.ToLocalTime()), и пережил перезагрузку. Его можно удалить." }
    if ($pending.Count -gt 0) {
        $row.State = 'Pending'; $row.Ready = $false
        $row.Message = 'Перезагрузка действительно нужна: ' + ($pending -join '; ') + '. Перезагрузите Windows.'
    }
    $row
}

function Invoke-RestartRepair {
    param([long]$ExpectedStamp)
    $report = Get-RestartDiagnosis
    if (-not $report.Ready) { throw "Маркер не удалён. $($report.Message)" }
    if ($report.Stamp -ne $ExpectedStamp) { throw 'Маркер изменился после проверки. Проверьте причину ещё раз.' }
    $folder = Join-Path $env:ProgramData 'AlreTo\Autodesk Cleanup'
    $null = New-Item -ItemType Directory -Path $folder -Force
    $backup = Join-Path $folder ('RebootRequired-{0:yyyyMMdd-HHmmss}.reg' -f (Get-Date))
    $output = reg.exe export ($script:RebootRequiredKey -replace '^HKLM:', 'HKLM') $backup /y
    if ($LASTEXITCODE -ne 0) { throw "Не удалось сохранить резервную копию маркера: $output" }
    Notify "Резервная копия маркера: $backup"
    Remove-Item -LiteralPath $script:RebootRequiredKey -Recurse -Force
    [pscustomobject]@{ Message = "Маркер RebootRequired удалён. Резервная копия: $backup" }
}
