# Shared by all scripts: Notify hands a message to the program's journal (the program binds
# $script:Notify) and, during a cleanup, to its log file. The cleanup plan is assembled here from the
# steps that Products.ps1, System.ps1 and Residue.ps1 find, and run step by step. The scripts never
# check elevation (the window decides) and never prompt.

function Notify([string]$Message) {
    if ($script:CleanupLog) { Add-Content -LiteralPath $script:CleanupLog -Value $Message }
    if ($script:Notify) { $null = $script:Notify.Invoke($Message) }
}

function Get-CleanupPlan {
    $steps = @(Get-ProductSteps) + @(Get-ServiceSteps) + @(Get-ResidueSteps)
    # Closing Explorer and checking the disk only frame a removal.
    if ($steps.Count -gt 0) { $steps += @(Get-ExplorerStep) + @(Get-DiskCheckStep) }
    $steps | Sort-Object -Property Phase, Name
}

function Invoke-CleanupStep($Step) {
    switch ($Step.Kind) {
        'Explorer' { Stop-Explorer }
        { $_ -in 'ProductUser', 'Product', 'Component' } { Invoke-ProductStep $Step }
        'NlmStop' { Stop-NlmStep $Step }
        'Service' { Remove-ServiceStep $Step }
        { $_ -in 'Folder', 'RegistryKey' } { Remove-ResidueStep $Step }
        'DiskCheck' { Invoke-DiskCheck $Step }
        default { throw "Неизвестный шаг: $($Step.Kind)." }
    }
}

function Invoke-CleanupPlan {
    param([object[]]$Steps, [bool]$UserOnly)
    $script:CleanupLog = Join-Path $env:TEMP ('Autodesk-Cleanup-{0:yyyyMMdd-HHmmss}.log' -f (Get-Date))
    Notify "Журнал: $script:CleanupLog"
    $selected = @($Steps | Where-Object { if ($UserOnly) { $_.Kind -eq 'ProductUser' } else { [int]$_.Phase -ne 15 } } |
        Sort-Object -Property { [int]$_.Phase })
    try {
        foreach ($step in $selected) {
            Notify "→ $($step.Name): $($step.Target)"
            try { $result = (@(Invoke-CleanupStep $step) | Select-Object -Last 1); if (-not $result) { $result = 'Готово.' } }
            catch {
                $result = "Ошибка: $($_.Exception.Message)"
                Write-Warning "$($step.Name): $($_.Exception.Message)"
            }
            Notify "   $result"
            [pscustomobject]@{ Name = $step.Name; Result = $result }
        }
    }
    finally {
        if ($selected | Where-Object Kind -eq 'Explorer') { Start-Explorer }
        $script:CleanupLog = $null
    }
}
