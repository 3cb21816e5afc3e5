# Stand-in for the Windows programs msiexec.exe, reg.exe and chkdsk.exe, run through bin/ with the
# program's name first; they act on the machine of Windows.ps1. A stand-in installer package
# (.msi) is a JSON object: ProductCode; Values, the uninstall key's values (InstallLocation is where
# Files go); Files, relative path to text (each made executable); and an optional Service with
# Name, DisplayName, PathName and StartMode.
param([string]$Program)
. (Join-Path $PSScriptRoot 'Windows.ps1')
$ErrorActionPreference = 'Stop'
$uninstall = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall'

switch ($Program) {
    'msiexec' {
        $package = $args[1]
        if ($args[0] -eq '/x') {
            $key = @($uninstall | ForEach-Object { Join-Path $_ $package } | Where-Object { Test-Path $_ })[0]
            if (-not $key) { exit 1605 }
            $folder = (Get-ItemProperty $key).InstallLocation
            if ($folder -and (Test-Path $folder)) { Remove-Item $folder -Recurse }
            Remove-Item $key -Recurse
            exit 0
        }
        if ($args[0] -eq '/i') {
            $description = Get-Content -LiteralPath $package -Raw | ConvertFrom-Json -AsHashtable
            $key = Join-Path $uninstall[0] $description.ProductCode
            $null = New-Item -ItemType Directory -Path $key -Force
            $values = $description.Values
            $values.WindowsInstaller = 1; $values.UninstallString = "MsiExec.exe /X$($description.ProductCode)"
            __WriteValues (Get-Item $key) $values
            foreach ($file in $description.Files.GetEnumerator()) {
                $path = Join-Path $values.InstallLocation $file.Key
                $null = New-Item -ItemType Directory -Path (Split-Path $path) -Force
                Set-Content -LiteralPath $path -Value $file.Value -NoNewline
                chmod +x (__MachinePath $path)
            }
            if ($description.Service) {
                $service = [pscustomobject]$description.Service; $service | Add-Member State 'Stopped'; __SaveService $service
            }
            exit 0
        }
        exit 1639
    }
    'reg' {
        # reg.exe export <key> <file> [/y]
        $lines = @('Windows Registry Editor Version 5.00', '')
        $path = $args[1] -replace '^(HKLM|HKCU|HKU)\\', '$1:\'
        foreach ($key in @(Get-Item $path) + @(Get-ChildItem $path -Recurse -Directory)) {
            $lines += '[' + ($key.FullName.Replace("$env:WINDOWS_MACHINE/HKLM", 'HKEY_LOCAL_MACHINE').Replace("$env:WINDOWS_MACHINE/HKU", 'HKEY_USERS').Replace('/', '\')) + ']'
            foreach ($value in (__ReadValues $key).GetEnumerator()) {
                $text = if ($value.Value -is [long]) { 'dword:{0:x8}' -f $value.Value } else { '"' + ($value.Value -join '\0') + '"' }
                $lines += '"' + $value.Key + '"=' + $text
            }
            $lines += ''
        }
        Set-Content -LiteralPath $args[2] -Value $lines
        'The operation completed successfully.'
        exit 0
    }
    'chkdsk' {
        # chkdsk.exe <drive> /scan: reads only.
        $items = @(Get-ChildItem "$($args[0])\" -Recurse -Force -ErrorAction SilentlyContinue)
        $files = @($items | Where-Object { -not $_.PSIsContainer })
        "Stage 1: Examining basic file system structure ..."
        "  $($files.Count) file records processed."
        "  $($items.Count - $files.Count) directories processed."
        "  $(($files | Measure-Object Length -Sum).Sum + 0) bytes in files."
        "Windows has scanned the file system and found no problems."
        "No further action is required."
        exit 0
    }
}
