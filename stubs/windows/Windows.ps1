# Stand-in for Windows itself, for the program's scripts run by pwsh where there is no Windows: the
# drives C:, HKLM:, HKCU: and HKU:, the Windows folder variables, registry values, services, the
# boot time, Authenticode signatures and the programs msiexec.exe, reg.exe and chkdsk.exe (bin/,
# over Programs.ps1). It is a plain stand-in, not a rebuild: one machine's state lives in plain
# files in the folder that the WINDOWS_MACHINE setting names, laid out empty when missing.
#  - the machine has one account, User, with the SID below; whoever runs the program is that account
#    (root is that account elevated);
#  - a registry key is a folder under HKLM/ or HKU/; its values are the JSON object in its hidden
#    file .values (name: value; a number is a DWORD, a list a multi-string); HKCU: is HKU\<SID>;
#  - a service is services/<Name>.json with Name, DisplayName, PathName, State, StartMode;
#  - a file is signed while <file>.signature holds the signer's subject on its first line and the
#    file's SHA-256 (hex) on its second.

# Functions here run in the scripts' scope, so the machine lives in the environment.
if (-not $env:WINDOWS_MACHINE) { $env:WINDOWS_MACHINE = Join-Path ([IO.Path]::GetTempPath()) 'windows-machine' }
$env:WINDOWS_MACHINE = [IO.Path]::GetFullPath($env:WINDOWS_MACHINE)
$env:USERNAME = 'User'
$global:WindowsUserSid = 'S-1-5-21-1000-1000-1000-1001'
foreach ($folder in 'C/Windows', 'C/ProgramData', 'C/Program Files/Common Files', 'C/Program Files (x86)/Common Files',
        "C/Users/$env:USERNAME/AppData/Roaming", "C/Users/$env:USERNAME/AppData/Local/Temp", "C/Users/$env:USERNAME/Downloads",
        'HKLM/SOFTWARE', 'HKLM/SYSTEM', "HKU/$global:WindowsUserSid", 'services') {
    $null = [IO.Directory]::CreateDirectory((Join-Path $env:WINDOWS_MACHINE $folder))
}
foreach ($drive in @{ C = 'C'; HKLM = 'HKLM'; HKU = 'HKU'; HKCU = "HKU/$global:WindowsUserSid" }.GetEnumerator()) {
    $null = New-PSDrive -Name $drive.Key -PSProvider FileSystem -Root (Join-Path $env:WINDOWS_MACHINE $drive.Value) -Scope Global
}
$env:SystemDrive = 'C:'
$env:SystemRoot = $env:windir = 'C:\Windows'
$env:ProgramFiles = 'C:\Program Files'
${env:ProgramFiles(x86)} = 'C:\Program Files (x86)'
$env:CommonProgramFiles = 'C:\Program Files\Common Files'
${env:CommonProgramFiles(x86)} = 'C:\Program Files (x86)\Common Files'
$env:ProgramData = 'C:\ProgramData'
$env:USERPROFILE = "C:\Users\$env:USERNAME"
$env:APPDATA = "$env:USERPROFILE\AppData\Roaming"
$env:LOCALAPPDATA = "$env:USERPROFILE\AppData\Local"
$env:TEMP = $env:TMP = "$env:LOCALAPPDATA\Temp"
$env:PATH = (Join-Path $PSScriptRoot 'bin') + [IO.Path]::PathSeparator + $env:PATH

# The program's own RegistryClock is not in pwsh; a key's last write is its folder's.
if (-not ('CleanupApp.RegistryClock' -as [type])) {
    class RegistryClockStandIn { static [datetime] LastWrite([IO.FileSystemInfo]$key) { return $key.LastWriteTimeUtc } }
    [psobject].Assembly.GetType('System.Management.Automation.TypeAccelerators')::Add('CleanupApp.RegistryClock', [RegistryClockStandIn])
}

# Windows exit codes are 32-bit, a program here keeps the low byte: the installers' codes come back.
function Start-Process {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$FilePath, [Parameter(Position = 1)][string[]]$ArgumentList, [switch]$Wait, [switch]$PassThru, [switch]$NoNewWindow)
    $process = Microsoft.PowerShell.Management\Start-Process @PSBoundParameters
    if ($process -and $process.HasExited) {
        $code = @{ 69 = 1605; 105 = 1641; 194 = 3010 }[$process.ExitCode]
        if ($code) { $process | Add-Member -NotePropertyName ExitCode -NotePropertyValue $code -Force }
    }
    $process
}

# Windows joins its paths with a backslash.
function Join-Path {
    param([Parameter(Position = 0)][string]$Path, [Parameter(Position = 1)][string]$ChildPath)
    if ($Path -notmatch '^[A-Za-z]+:') { return Microsoft.PowerShell.Management\Join-Path $Path $ChildPath }
    $Path.TrimEnd('\') + '\' + $ChildPath.TrimStart('\')
}

function __MachinePath([string]$path) {
    $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($path).Replace('\', '/')
}

# The key folders that a registry path names (wildcards as in the path), or $null for another path.
function __Keys([string]$path) {
    if (-not (__MachinePath $path).StartsWith("$env:WINDOWS_MACHINE/HK")) { return $null }
    $keys = @(Microsoft.PowerShell.Management\Get-Item -Path $path -Force -ErrorAction SilentlyContinue | Where-Object PSIsContainer)
    if ($keys.Count -eq 0 -and -not [WildcardPattern]::ContainsWildcardCharacters($path)) {
        Write-Error "Cannot find path '$path' because it does not exist."
    }
    , $keys
}

function __ReadValues($key) {
    $file = Join-Path $key.FullName '.values'
    if (Test-Path -LiteralPath $file) { Get-Content -LiteralPath $file -Raw | ConvertFrom-Json -AsHashtable } else { [ordered]@{} }
}

function __WriteValues($key, $values) {
    ConvertTo-Json $values -Depth 3 | Set-Content -LiteralPath (Join-Path $key.FullName '.values')
}

function Get-ItemProperty {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('PSPath')][string[]]$Path, [Parameter(Position = 1)][string[]]$Name)
    process {
        foreach ($one in $Path) {
            $keys = __Keys $one
            if ($null -eq $keys) { Microsoft.PowerShell.Management\Get-ItemProperty -Path $one -Name $Name; continue }
            foreach ($key in $keys) {
                $values = __ReadValues $key
                $row = [ordered]@{}
                foreach ($entry in $values.GetEnumerator()) { if (-not $Name -or $Name -contains $entry.Key) { $row[$entry.Key] = $entry.Value } }
                foreach ($wanted in $Name) { if (-not $values.Contains($wanted)) { Write-Error "Property $wanted does not exist at path $one." } }
                if ($row.Count -eq 0) { continue }
                $row.PSPath = $key.PSPath; $row.PSParentPath = $key.PSParentPath; $row.PSChildName = $key.Name
                [pscustomobject]$row
            }
        }
    }
}

# A key's values file is hidden, which Remove-Item leaves in place unless forced.
function Remove-Item {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][Alias('PSPath', 'LiteralPath')][string[]]$Path, [switch]$Recurse, [switch]$Force)
    process { Microsoft.PowerShell.Management\Remove-Item -Path $Path -Recurse:$Recurse -Force }
}

function __ServiceFile([string]$name) { Join-Path $env:WINDOWS_MACHINE "services/$name.json" }

function __Services([string[]]$name) {
    foreach ($file in Get-ChildItem (Join-Path $env:WINDOWS_MACHINE 'services') -Filter *.json) {
        $service = Get-Content -LiteralPath $file.FullName -Raw | ConvertFrom-Json
        if (-not $name -or $name -contains $service.Name) { $service }
    }
}

function __SaveService($service) { ConvertTo-Json $service | Set-Content -LiteralPath (__ServiceFile $service.Name) }

function __Service([string]$name) {
    $service = __Services $name
    if (-not $service) { throw "Cannot find any service with service name '$name'." }
    $service
}

function Get-CimInstance {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$ClassName)
    switch ($ClassName) {
        'Win32_Service' { __Services | Select-Object Name, DisplayName, PathName, State, StartMode }
        'Win32_OperatingSystem' {
            $boot = ((Get-Content /proc/stat | Where-Object { $_ -like 'btime *' }) -split ' ')[1]
            [pscustomobject]@{ LastBootUpTime = [datetime]::UnixEpoch.AddSeconds([long]$boot).ToLocalTime() }
        }
        default { throw "Invalid class $ClassName" }
    }
}

function Get-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name)
    foreach ($one in $(if ($Name) { $Name } else { @(__Services).Name })) {
        $service = __Services $one
        if (-not $service) { Write-Error "Cannot find any service with service name '$one'."; continue }
        $startType = @{ Auto = 'Automatic'; Manual = 'Manual'; Disabled = 'Disabled' }[$service.StartMode]
        [pscustomobject]@{ Name = $service.Name; DisplayName = $service.DisplayName; Status = $service.State; StartType = $startType }
    }
}

function Start-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name)
    $service = __Service $Name
    if ($service.State -eq 'Running') { return }
    if ($service.StartMode -eq 'Disabled') { throw "Service '$Name' cannot be started: the service is disabled." }
    $binary = if ($service.PathName -match '^"([^"]+)"') { $Matches[1] } elseif ($service.PathName -match '^(.+?\.exe)') { $Matches[1] } else { ($service.PathName -split ' ')[0] }
    if (-not (Test-Path -LiteralPath $binary)) { throw "Service '$Name' cannot be started: the system cannot find the file specified." }
    $service.State = 'Running'; __SaveService $service
}

function Stop-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [switch]$Force)
    $service = __Service $Name
    $service.State = 'Stopped'; __SaveService $service
}

function Restart-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [switch]$Force)
    Stop-Service -Name $Name; Start-Service -Name $Name
}

function New-Service {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name, [Parameter(Position = 1)][string]$BinaryPathName, [string]$DisplayName, [string]$StartupType = 'Automatic')
    if (__Services $Name) { throw "Service '$Name' cannot be created because a service with that name already exists." }
    $startMode = @{ Automatic = 'Auto'; Manual = 'Manual'; Disabled = 'Disabled' }[$StartupType]
    __SaveService ([pscustomobject]@{ Name = $Name; DisplayName = $DisplayName; PathName = $BinaryPathName; State = 'Stopped'; StartMode = $startMode })
    Get-Service -Name $Name
}

# sc.exe: only "delete <name>" is used.
function sc.exe {
    if ($args[0] -ne 'delete' -or -not (__Services $args[1])) { 'OpenService FAILED 1060'; $global:LASTEXITCODE = 1060; return }
    Microsoft.PowerShell.Management\Remove-Item -LiteralPath (__ServiceFile $args[1])
    '[SC] DeleteService SUCCESS'; $global:LASTEXITCODE = 0
}

# whoami.exe: only "/user /fo csv /nh" is used.
function whoami.exe { '"{0}\{1}","{2}"' -f [Environment]::MachineName, $env:USERNAME, $global:WindowsUserSid; $global:LASTEXITCODE = 0 }

function Get-AuthenticodeSignature {
    [CmdletBinding()]
    param([Parameter(Position = 0)][Alias('Path')][string]$FilePath)
    $record = "$FilePath.signature"
    $status = 'NotSigned'; $signer = $null
    if (Test-Path -LiteralPath $record) {
        $subject, $hash = Get-Content -LiteralPath $record
        $status = if ((Get-FileHash -LiteralPath $FilePath -Algorithm SHA256).Hash -eq $hash) { 'Valid' } else { 'HashMismatch' }
        if ($status -eq 'Valid') { $signer = [pscustomobject]@{ Subject = $subject } }
    }
    [pscustomobject]@{ Status = $status; SignerCertificate = $signer; Path = $FilePath }
}
