# The licensing packages: NLM, the vendor's network licence manager (a FlexNet lmgrd server), and
# ALS, its licensing service on this PC. Inventory, install from the bundle next to the program, and
# removal.

$script:LicensingPatterns = @{ NLM = '*Network License Manager*'; ALS = '*Licensing Service*' }
$script:AlsServiceName = 'AdskLicensingService'
# Signers whose installers and tools are trusted.
$script:TrustedSigners = '(^|,\s*)O="?(Autodesk|Flexera)'

function Get-AdskLicensingProducts([string]$Component) {
    Get-AdskUninstallEntries | Where-Object { $_.DisplayName -like $script:LicensingPatterns[$Component] }
}

function Get-AdskLicensingPackageTargets {
    param([ValidateSet('NLM', 'ALS+NLM')][string]$Mode, [object[]]$Servers = @())
    $products = @(foreach ($component in @('NLM') + @(if ($Mode -eq 'ALS+NLM') { 'ALS' })) {
        foreach ($entry in Get-AdskLicensingProducts $component) {
            $target = if ($entry.InstallLocation) { $entry.InstallLocation } else { $entry.UninstallString }
            [pscustomobject]@{ Name = $entry.DisplayName; Target = $target; Component = $component; Kind = 'Product'; SelectionId = $entry.PSChildName }
        }
    })
    $products
    foreach ($server in $Servers) {
        [pscustomobject]@{ Name = $server.DisplayName; Target = $server.Target; Component = 'NLM'; Kind = 'Service'; SelectionId = "service:$($server.Name)" }
    }
    if ($Mode -eq 'ALS+NLM' -and $products.Component -notcontains 'ALS') {
        foreach ($service in Get-CimInstance -ClassName Win32_Service | Where-Object Name -eq $script:AlsServiceName) {
            [pscustomobject]@{ Name = $service.DisplayName; Target = (Get-ServiceBinary $service.PathName); Component = 'ALS'; Kind = 'Service'; SelectionId = "service:$($service.Name)" }
        }
    }
}

function Assert-AdskSignature([string]$Path) {
    $signature = Get-AuthenticodeSignature -FilePath $Path
    if ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.Subject -notmatch $script:TrustedSigners) {
        throw "Подпись файла $Path не подтверждена ($($signature.Status)). Файл не запущен."
    }
    "Подпись подтверждена: $($signature.SignerCertificate.Subject)"
}

function Invoke-AdskBundledInstall {
    param([ValidateSet('NLM', 'ALS')][string]$Component, [string]$AppDirectory)
    $bundle = Join-Path $AppDirectory "Bundle\$Component"
    $filter = if ($Component -eq 'NLM') { '*.msi' } else { '*.exe' }
    $installers = @(Get-ChildItem -Path $bundle -Filter $filter -File -ErrorAction SilentlyContinue)
    if ($installers.Count -ne 1) { throw "В папке $bundle должен быть ровно один установщик $filter, найдено: $($installers.Count)." }
    $installer = $installers[0].FullName
    "Установщик: $installer"
    Assert-AdskSignature $installer
    Notify "Устанавливаем $Component…"
    $process = if ($Component -eq 'NLM') { Start-Process -FilePath msiexec.exe -ArgumentList "/i `"$installer`" /qn /norestart" -Wait -PassThru }
        else { Start-Process -FilePath $installer -ArgumentList '--mode unattended' -Wait -PassThru }
    if ($process.ExitCode -notin 0, 3010) { throw "Установщик $Component завершился с кодом $($process.ExitCode)." }
    if ($process.ExitCode -eq 3010) { "$Component установлен. Для завершения перезагрузите Windows." } else { "$Component установлен." }
}

function Remove-AdskService([string]$Name) {
    Notify "Останавливаем и удаляем службу $Name…"
    Stop-Service -Name $Name -Force
    $output = sc.exe delete $Name
    if ($LASTEXITCODE -ne 0) { throw "sc.exe delete ${Name}: $output" }
    "Служба $Name удалена."
}

function Invoke-AdskLicensingUninstall {
    param([ValidateSet('NLM', 'ALS+NLM')][string]$Mode, [string[]]$ExpectedTargets)
    $servers = @(Get-AdskLicenseServers)
    $rows = @(Get-AdskLicensingPackageTargets -Mode $Mode -Servers $servers)
    if ((@($rows.SelectionId | Sort-Object) -join "`n") -ne (@($ExpectedTargets | Sort-Object) -join "`n")) {
        throw 'Состав компонентов изменился после проверки. Обновите список и повторите удаление.'
    }
    foreach ($server in $servers) { Remove-AdskService $server.Name }
    foreach ($component in @('NLM') + @(if ($Mode -eq 'ALS+NLM') { 'ALS' })) {
        foreach ($entry in Get-AdskLicensingProducts $component) {
            Notify "Удаляем $($entry.DisplayName)…"
            Invoke-AdskUninstall (Get-AdskUninstallCommand $entry)
        }
    }
    if ($Mode -eq 'ALS+NLM' -and (Get-Service -Name $script:AlsServiceName -ErrorAction SilentlyContinue)) { Remove-AdskService $script:AlsServiceName }
    "Удаление завершено: $(if ($Mode -eq 'NLM') { 'NLM' } else { 'ALS и NLM' })."
}
