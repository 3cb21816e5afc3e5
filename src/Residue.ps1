# Leftover folders and registry keys of the vendor and of its Genuine Service, listed only while
# they exist.

$script:VendorKeys = 'HKLM:\SOFTWARE\Autodesk', 'HKLM:\SOFTWARE\WOW6432Node\Autodesk', 'HKCU:\SOFTWARE\Autodesk'
$script:GenuineFolder = "${env:CommonProgramFiles(x86)}\Autodesk Genuine Service"
$script:GenuineKey = 'HKLM:\SOFTWARE\WOW6432Node\Autodesk Genuine Service'

function Get-VendorFolders {
    "$env:ProgramFiles\Autodesk", "${env:ProgramFiles(x86)}\Autodesk", "$env:CommonProgramFiles\Autodesk Shared",
    "${env:CommonProgramFiles(x86)}\Autodesk Shared", "$env:APPDATA\Autodesk", "$env:LOCALAPPDATA\Autodesk"
}

function Get-ResidueSteps {
    foreach ($folder in Get-VendorFolders) {
        if (Test-Path -LiteralPath $folder) { [pscustomobject]@{ Phase = 70; Kind = 'Folder'; Name = 'Папка Autodesk'; Target = $folder } }
    }
    foreach ($key in $script:VendorKeys) {
        if (Test-Path -LiteralPath $key) { [pscustomobject]@{ Phase = 80; Kind = 'RegistryKey'; Name = 'Раздел реестра Autodesk'; Target = $key } }
    }
    # The vendor's ProgramData folder goes only after the Genuine Service (90, 91).
    $data = Join-Path $env:ProgramData 'Autodesk'
    if (Test-Path -LiteralPath $data) { [pscustomobject]@{ Phase = 92; Kind = 'Folder'; Name = 'Данные Autodesk'; Target = $data } }
    if (Test-Path -LiteralPath $script:GenuineFolder) { [pscustomobject]@{ Phase = 93; Kind = 'Folder'; Name = 'Папка Genuine Service'; Target = $script:GenuineFolder } }
    if (Test-Path -LiteralPath $script:GenuineKey) { [pscustomobject]@{ Phase = 94; Kind = 'RegistryKey'; Name = 'Раздел реестра Genuine Service'; Target = $script:GenuineKey } }
}

function Remove-ResidueStep($Step) {
    if (-not (Test-Path -LiteralPath $Step.Target)) { return 'Уже отсутствует.' }
    Remove-Item -LiteralPath $Step.Target -Recurse -Force
    'Удалено.'
}
