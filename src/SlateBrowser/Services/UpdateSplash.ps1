# Slate Browser update splash. UpdateService.BuildInstallerScript fills in its placeholders.
# The worker installs the update in its own runspace and reports through the synchronized $state;
# this window shows its Stage and Detail until it is Done.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing
$state = [hashtable]::Synchronized(@{ Stage = 'Preparing your update'; Detail = 'Slate will close in a moment.'; Installing = $false; Failed = $false; Done = $false })
$worker = [powershell]::Create()
$worker.Runspace = [runspacefactory]::CreateRunspace()
$worker.Runspace.Open()
$worker.Runspace.SessionStateProxy.SetVariable('state', $state)
$null = $worker.AddScript(@'
__SLATE_WORKER__
'@)

$form = New-Object Windows.Forms.Form -Property @{ Text = 'Slate Browser'; Width = 460; Height = 190; StartPosition = 'CenterScreen'; FormBorderStyle = 'FixedDialog'; MaximizeBox = $false; MinimizeBox = $false; TopMost = $true }
try { $form.Icon = [Drawing.Icon]::ExtractAssociatedIcon(__SLATE_EXE__) } catch { }
$stage = New-Object Windows.Forms.Label -Property @{ Left = 24; Top = 20; Width = 400; Height = 30; Font = New-Object Drawing.Font('Segoe UI', 13) }
$detail = New-Object Windows.Forms.Label -Property @{ Left = 24; Top = 56; Width = 400; Height = 44 }
$bar = New-Object Windows.Forms.ProgressBar -Property @{ Left = 24; Top = 108; Width = 400; Height = 8; Style = 'Marquee' }
$form.Controls.AddRange(@($stage, $detail, $bar))
$timer = New-Object Windows.Forms.Timer -Property @{ Interval = 200 }
$timer.Add_Tick({
    $stage.Text = $state.Stage; $detail.Text = $state.Detail
    $percent = 0; $text = Get-Content -LiteralPath __SLATE_PROGRESS__ -Raw -ErrorAction SilentlyContinue
    if ($state.Installing -and $text -and [int]::TryParse($text.Trim(), [ref]$percent)) { $bar.Style = 'Continuous'; $bar.Value = [Math]::Min(100, [Math]::Max(0, $percent)) }
    if ($state.Done) {
        $timer.Stop(); $bar.Style = 'Continuous'; $bar.Value = 100
        if (-not $state.Failed) { Start-Sleep -Seconds 2; $form.Close() }
    }
})
$form.Add_Shown({
    # Slate closes once this file exists; the worker waits for that before installing.
    Set-Content -LiteralPath __SLATE_READY__ -Value 'ready'
    $script:handle = $worker.BeginInvoke()
    $timer.Start()
})
[void]$form.ShowDialog()
if ($script:handle) { $worker.EndInvoke($script:handle) }
$worker.Dispose()
