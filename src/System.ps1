# Windows Explorer, the vendor's services and the read-only disk check of the cleanup plan.

function Get-ExplorerStep {
    if (Get-Process -Name explorer -ErrorAction SilentlyContinue) {
        [pscustomobject]@{ Phase = 10; Kind = 'Explorer'; Name = 'Проводник Windows'; Target = "$env:windir\explorer.exe" }
    }
}

# Shell extensions let go of the vendor's files once Explorer is closed.
function Stop-Explorer {
    Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
    'Проводник закрыт.'
}

function Start-Explorer {
    if (-not (Get-Process -Name explorer -ErrorAction SilentlyContinue)) { Start-Process "$env:windir\explorer.exe" }
}

function Get-ServiceBinary([string]$PathName) {
    if ($PathName -match '^\s*"([^"]+)"') { return $Matches[1] }
    if ($PathName -match '^\s*(.+?\.exe)(?=\s|$)') { return $Matches[1] }
    ($PathName.Trim() -split '\s+')[0]
}

function Test-PathUnder([string]$Path, [string]$Folder) {
    $Path.StartsWith($Folder.TrimEnd('\') + '\', [StringComparison]::OrdinalIgnoreCase)
}

function Get-ServiceSteps {
    $servers = @(Get-AdskLicenseServers)
    foreach ($server in $servers | Where-Object State -eq 'Running') {
        [pscustomobject]@{ Phase = 50; Kind = 'NlmStop'; Name = $server.DisplayName; Target = $server.Target; Service = $server.Name }
    }
    $folders = @(Get-VendorFolders)
    foreach ($service in Get-CimInstance -ClassName Win32_Service) {
        if ($servers.Name -contains $service.Name) { continue }
        $binary = Get-ServiceBinary $service.PathName
        $phase = if (Test-PathUnder $binary $script:GenuineFolder) { 91 } elseif ($folders | Where-Object { Test-PathUnder $binary $_ }) { 55 } else { continue }
        [pscustomobject]@{ Phase = $phase; Kind = 'Service'; Name = $service.DisplayName; Target = $binary; Service = $service.Name }
    }
}

function Stop-NlmStep($Step) {
    if (-not (Get-Service -Name $Step.Service -ErrorAction SilentlyContinue)) { return 'Службы уже нет.' }
    Stop-Service -Name $Step.Service -Force
    'Остановлена.'
}

function Remove-ServiceStep($Step) {
    if (-not (Get-Service -Name $Step.Service -ErrorAction SilentlyContinue)) { return 'Службы уже нет.' }
    Remove-AdskService $Step.Service
}

function Get-DiskCheckStep {
    [pscustomobject]@{ Phase = 99; Kind = 'DiskCheck'; Name = 'Проверка диска (только чтение)'; Target = $env:SystemDrive }
}

function Invoke-DiskCheck($Step) {
    foreach ($line in @(chkdsk.exe $Step.Target /scan)) { if ($line) { Notify "   $line" } }
    "chkdsk завершён с кодом $LASTEXITCODE."
}
