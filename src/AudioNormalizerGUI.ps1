# Audio Normalizer GUI.
#
# * Each audio file picked in the window gets a normalized copy beside it,
#   <name>-normalized<ext>, made by ffmpeg (from the PATH) with its loudnorm filter.
# * Written for Windows PowerShell 5.1 with Windows Forms. AudioNormalizer.exe
#   starts it with -STA and its console hidden, and passes its own path in
#   AUDIONORM_ICON for the window's icon.
# * An error that isn't handled here ends the script at once with a non-zero
#   exit code, which the launcher shows with the error text.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Windows.Forms, System.Drawing

$form = New-Object System.Windows.Forms.Form
$form.Text = 'Audio Normalizer'
$form.ClientSize = New-Object System.Drawing.Size(320, 80)
if ($env:AUDIONORM_ICON) { $form.Icon = [System.Drawing.Icon]::ExtractAssociatedIcon($env:AUDIONORM_ICON) }

$button = New-Object System.Windows.Forms.Button
$button.Text = 'Normalize audio files...'
$button.SetBounds(10, 10, 300, 30)
$label = New-Object System.Windows.Forms.Label
$label.SetBounds(10, 50, 300, 20)
$form.Controls.AddRange(@($button, $label))

$button.Add_Click({
    $dialog = New-Object System.Windows.Forms.OpenFileDialog
    $dialog.Multiselect = $true
    $dialog.Filter = 'Audio files|*.wav;*.mp3;*.flac;*.m4a;*.aac;*.ogg;*.opus;*.wma|All files|*.*'
    if ($dialog.ShowDialog($form) -ne [System.Windows.Forms.DialogResult]::OK) { return }

    # Windows PowerShell turns ffmpeg's stderr into error records: 'Continue'
    # keeps them as text instead of stopping on the first one.
    $ErrorActionPreference = 'Continue'
    $done = 0
    foreach ($file in $dialog.FileNames) {
        $copy = Join-Path ([IO.Path]::GetDirectoryName($file)) ([IO.Path]::GetFileNameWithoutExtension($file) + '-normalized' + [IO.Path]::GetExtension($file))
        try {
            $text = (& ffmpeg -hide_banner -loglevel error -y -i $file -af loudnorm -ar 48000 $copy 2>&1 | ForEach-Object { "$_" }) -join "`n"
            $code = $LASTEXITCODE
        } catch {
            $text = $_.Exception.Message
            $code = -1
        }
        if ($code -ne 0) {
            [void][System.Windows.Forms.MessageBox]::Show($form, "Couldn't normalize $file`n`n$text", 'Audio Normalizer', 'OK', 'Error')
            break
        }
        $done++
    }
    $label.Text = "$done file(s) normalized."
})

[void]$form.ShowDialog()
exit 0
