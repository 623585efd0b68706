# The program's whole user interface. Launcher runs it in a runspace on its own STA thread and sets
# $appDataRoot, $appExePath, $appUpdateReadyPath, $appShowEvent and the art and font bytes (which may
# be null). Messages to the user are in Thai.
Add-Type -AssemblyName System.Windows.Forms, System.Drawing, System.Speech
$appTitle = 'แปลเกม'

function Read-Pairs([string]$path) {
    # 'left=right' lines; a line that starts with '#' is a comment.
    $pairs = New-Object System.Collections.ArrayList
    if ([IO.File]::Exists($path)) {
        foreach ($line in [IO.File]::ReadAllLines($path)) {
            $cut = $line.IndexOf('=')
            if ($cut -gt 0 -and -not $line.TrimStart().StartsWith('#')) {
                [void]$pairs.Add(@($line.Substring(0, $cut).Trim(), $line.Substring($cut + 1).Trim()))
            }
        }
    }
    , $pairs
}

$config = [IO.File]::ReadAllText((Join-Path $appDataRoot 'config.json')) | ConvertFrom-Json
$glossary = Read-Pairs (Join-Path $appDataRoot 'glossary.txt')
$learned = Read-Pairs (Join-Path $appDataRoot 'ocr-learned.txt')

# ---- Reading the screen -------------------------------------------------------------------------

# Windows' own OCR through WinRT. It runs in a PowerShell of its own, so the UI never waits for it:
# it takes a PNG and gives each line's text and box.
$ocrPool = $null
$ocrScript = {
    param([byte[]]$png)
    $ErrorActionPreference = 'Stop'
    Add-Type -AssemblyName System.Runtime.WindowsRuntime
    $null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.SoftwareBitmap, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Foundation, ContentType = WindowsRuntime]
    $null = [Windows.Globalization.Language, Windows.Foundation, ContentType = WindowsRuntime]
    $awaiter = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'GetAwaiter' -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
    function Wait-Result($operation, [type]$type) { $awaiter.MakeGenericMethod($type).Invoke($null, @($operation)).GetResult() }
    $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage([Windows.Globalization.Language]::new('en-US'))
    if (-not $engine) { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages() }
    if (-not $engine) { throw 'Windows ยังไม่มีภาษาสำหรับอ่านข้อความ (OCR) กรุณาเพิ่มภาษาอังกฤษใน Settings > Time & Language' }
    $stream = [System.IO.WindowsRuntimeStreamExtensions]::AsRandomAccessStream((New-Object System.IO.MemoryStream (, $png)))
    $decoder = Wait-Result ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
    $picture = Wait-Result ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
    $result = Wait-Result ($engine.RecognizeAsync($picture)) ([Windows.Media.Ocr.OcrResult])
    foreach ($line in $result.Lines) {
        $boxes = @($line.Words | ForEach-Object { $_.BoundingRect })
        $left = ($boxes | ForEach-Object { $_.X } | Measure-Object -Minimum).Minimum
        $top = ($boxes | ForEach-Object { $_.Y } | Measure-Object -Minimum).Minimum
        $right = ($boxes | ForEach-Object { $_.X + $_.Width } | Measure-Object -Maximum).Maximum
        $bottom = ($boxes | ForEach-Object { $_.Y + $_.Height } | Measure-Object -Maximum).Maximum
        [pscustomobject]@{ Text = $line.Text; X = $left; Y = $top; Width = $right - $left; Height = $bottom - $top }
    }
}

function Start-Ocr([Drawing.Bitmap]$picture) {
    $buffer = New-Object IO.MemoryStream
    $picture.Save($buffer, [Drawing.Imaging.ImageFormat]::Png)
    $picture.Dispose()
    # Two runspaces, one for F2 and one for Auto, made at the first OCR and reused by every later one.
    if (-not $ocrPool) {
        $script:ocrPool = [runspacefactory]::CreateRunspacePool(1, 2)
        $ocrPool.Open()
    }
    $shell = [PowerShell]::Create().AddScript($ocrScript.ToString()).AddArgument($buffer.ToArray())
    $shell.RunspacePool = $ocrPool
    [pscustomobject]@{ Shell = $shell; Handle = $shell.BeginInvoke() }
}

function Get-LineReading($lines) {
    # A line joins a block when it starts less than a line's height below the block's last line
    # and overlaps it sideways.
    $blocks = New-Object System.Collections.ArrayList
    foreach ($line in @($lines | Sort-Object Y, X)) {
        $owner = $null
        foreach ($block in $blocks) {
            $last = $block[$block.Count - 1]
            if ($line.Y - ($last.Y + $last.Height) -lt $last.Height -and $line.X -lt $last.X + $last.Width -and $last.X -lt $line.X + $line.Width) {
                $owner = $block
                break
            }
        }
        if ($owner) { [void]$owner.Add($line) } else { [void]$blocks.Add((New-Object System.Collections.ArrayList (, @($line)))) }
    }
    # Blocks read top to bottom; blocks that start on one row read left to right. Each block gives
    # its lines joined by line breaks.
    $row = -1
    $rowEnd = [double]::MinValue
    $keyed = foreach ($block in @($blocks | Sort-Object { $_[0].Y })) {
        $first = $block[0]
        if ($first.Y -ge $rowEnd) {
            $row++
            $rowEnd = $first.Y + $first.Height
        }
        [pscustomobject]@{ Row = $row; X = $first.X; Text = ($block | ForEach-Object { $_.Text }) -join "`n" }
    }
    $keyed | Sort-Object Row, X | ForEach-Object { $_.Text }
}

function Repair-ComicText([string]$text) {
    # A word broken by a hyphen at a line end is one word; other line ends are spaces.
    $text = $text -replace '(\p{L})-[ \t]*\r?\n\s*(\p{L})', '$1$2' -replace '\s*\n\s*', ' '
    foreach ($pair in $learned) { $text = $text.Replace($pair[0], $pair[1]) }
    # Comic lettering is all capitals: make it sentence case, keeping "I".
    if ($text -cmatch '\p{Lu}' -and $text -cnotmatch '\p{Ll}') {
        $text = [regex]::Replace($text.ToLowerInvariant(), '(^|[.!?]\s+)(\p{Ll})', { param($match) $match.Groups[1].Value + $match.Groups[2].Value.ToUpperInvariant() })
        $text = $text -creplace '\bi\b', 'I'
    }
    $text.Trim()
}

function Receive-Reading($job) {
    # The finished OCR job's lines, in reading order, with the comic lettering mended.
    try { $lines = $job.Shell.EndInvoke($job.Handle) } finally { $job.Shell.Dispose() }
    (@(Get-LineReading $lines) | ForEach-Object { Repair-ComicText $_ }) -join "`n"
}

function Get-Translation([string]$text) {
    # The glossary's terms go into the text first, so the translator keeps them.
    foreach ($pair in $glossary) { $text = $text.Replace($pair[0], $pair[1]) }
    $client = New-Object System.Net.WebClient
    $client.Encoding = [Text.Encoding]::UTF8
    try { $answer = $client.DownloadString(($config.TranslateUrl -f $config.TargetLanguage, [uri]::EscapeDataString($text))) } finally { $client.Dispose() }
    # The answer is [[[translated, source, ...], ...], ...]: one entry a sentence.
    ((($answer | ConvertFrom-Json)[0]) | ForEach-Object { $_[0] }) -join ''
}

function Copy-Screen([Drawing.Rectangle]$rect) {
    $picture = New-Object Drawing.Bitmap $rect.Width, $rect.Height
    $graphics = [Drawing.Graphics]::FromImage($picture)
    $graphics.CopyFromScreen($rect.Location, [Drawing.Point]::Empty, $rect.Size)
    $graphics.Dispose()
    $picture
}

function Get-FrozenPicture([Drawing.Rectangle]$rect) {
    # The frozen shot covers the virtual screen, whose corner may lie left of or above 0,0.
    $origin = [Windows.Forms.SystemInformation]::VirtualScreen.Location
    $area = New-Object Drawing.Rectangle ($rect.X - $origin.X), ($rect.Y - $origin.Y), $rect.Width, $rect.Height
    $script:frozenShot.Clone($area, $script:frozenShot.PixelFormat)
}

function New-FocusForm {
    # A borderless topmost window that, unlike the others, takes the focus, so that Esc closes it.
    $window = New-Object OverlayForm
    $window.SetInteractive($true)
    $window.KeyPreview = $true
    $window.Add_KeyDown({ if ($_.KeyCode -eq 'Escape') { $this.Close() } })
    $window
}

function Select-ScreenArea([scriptblock]$chosen) {
    # Freezes the screen, shows the frozen picture over every monitor and lets the user drag an
    # area on it; $chosen gets the area in screen coordinates. Esc gives up.
    if ($script:frozenShot) { $script:frozenShot.Dispose() }
    $bounds = [Windows.Forms.SystemInformation]::VirtualScreen
    $script:frozenShot = Copy-Screen $bounds
    $script:dragArea = [Drawing.Rectangle]::Empty
    $script:dragChosen = $chosen
    $overlay = New-FocusForm
    $overlay.Bounds = $bounds
    $overlay.Cursor = [Windows.Forms.Cursors]::Cross
    $overlay.BackgroundImageLayout = 'None'
    $overlay.BackgroundImage = $script:frozenShot
    $overlay.GetType().GetProperty('DoubleBuffered', [Reflection.BindingFlags]'Instance, NonPublic').SetValue($overlay, $true)
    $overlay.Add_MouseDown({ $script:dragStart = $_.Location })
    $overlay.Add_MouseMove({
        if ($_.Button -eq 'Left') {
            $script:dragArea = [Drawing.Rectangle]::FromLTRB([math]::Min($dragStart.X, $_.X), [math]::Min($dragStart.Y, $_.Y), [math]::Max($dragStart.X, $_.X), [math]::Max($dragStart.Y, $_.Y))
            $this.Invalidate()
        }
    })
    $overlay.Add_Paint({ if (-not $dragArea.IsEmpty) { $_.Graphics.DrawRectangle([Drawing.Pens]::Red, $dragArea) } })
    $overlay.Add_MouseUp({
        $origin = $this.Location
        $this.Close()
        if ($dragArea.Width -gt 8 -and $dragArea.Height -gt 8) {
            & $dragChosen (New-Object Drawing.Rectangle ($dragArea.X + $origin.X), ($dragArea.Y + $origin.Y), $dragArea.Width, $dragArea.Height)
        }
    })
    $overlay.Show()
    $overlay.Activate()
}

# F2's quick translation: $quick.Phase is Reading, then Shown (with the popup in .Form) or Failed
# (with .Message).
$quick = $null
$readFont = New-Object Drawing.Font 'Segoe UI', 10
$comicFonts = New-Object Drawing.Text.PrivateFontCollection
foreach ($bytes in $appComicFonts) {
    if ($bytes) {
        # The collection reads the font from this memory for as long as the program runs.
        $memory = [Runtime.InteropServices.Marshal]::AllocCoTaskMem($bytes.Length)
        [Runtime.InteropServices.Marshal]::Copy($bytes, 0, $memory, $bytes.Length)
        $comicFonts.AddMemoryFont($memory, $bytes.Length)
    }
}
if ($comicFonts.Families.Count) { $readFont = New-Object Drawing.Font $comicFonts.Families[0], 9 }

function Start-Quick([Drawing.Rectangle]$rect) {
    Close-Quick
    $script:quick = [pscustomobject]@{ Phase = 'Reading'; Area = $rect; Form = $null; Message = $null; Job = (Start-Ocr (Get-FrozenPicture $rect)) }
}

function Close-Quick {
    if ($quick -and $quick.Form) { $quick.Form.Close() }
}

function Update-Quick {
    if (-not $quick -or $quick.Phase -ne 'Reading' -or -not $quick.Job.Handle.IsCompleted) { return }
    try {
        $read = Receive-Reading $quick.Job
        if (-not $read) { throw 'ไม่พบข้อความในบริเวณที่เลือก' }
        $quick.Form = Show-QuickPopup $quick.Area $read (Get-Translation $read)
        $quick.Phase = 'Shown'
    } catch {
        $quick.Message = $_.Exception.Message
        $quick.Phase = 'Failed'
        Show-Step ('แปลด่วนไม่สำเร็จ: ' + $quick.Message)
    }
}

function Show-QuickPopup([Drawing.Rectangle]$area, [string]$read, [string]$translated) {
    # Beside the area: the read text in the comic font, the translation under it. A click or Esc
    # closes it.
    $popup = New-FocusForm
    $popup.BackColor = [Drawing.Color]::FromArgb(255, 252, 235)
    $wrap = New-Object Drawing.Size ([math]::Max(280, [math]::Min(520, $area.Width))), 0
    $readLabel = New-Object Windows.Forms.Label -Property @{ Text = $read; Font = $readFont; ForeColor = [Drawing.Color]::DimGray; MaximumSize = $wrap; UseCompatibleTextRendering = $true }
    $translatedLabel = New-Object Windows.Forms.Label -Property @{ Text = $translated; Font = (New-Object Drawing.Font 'Leelawadee UI', 13); MaximumSize = $wrap }
    # Each label is as large as its text wrapped at $wrap's width.
    $readSize = $readLabel.PreferredSize
    $translatedSize = $translatedLabel.PreferredSize
    $readLabel.SetBounds(10, 8, $readSize.Width, $readSize.Height)
    $translatedLabel.SetBounds(10, $readSize.Height + 16, $translatedSize.Width, $translatedSize.Height)
    $popup.Controls.AddRange(@($readLabel, $translatedLabel))
    $popup.ClientSize = New-Object Drawing.Size ([math]::Max($readSize.Width, $translatedSize.Width) + 20), ($translatedLabel.Bottom + 10)
    $screen = [Windows.Forms.Screen]::FromRectangle($area).WorkingArea
    $left = $area.Right + 8
    if ($left + $popup.Width -gt $screen.Right) { $left = [math]::Max($screen.Left, $area.Left - $popup.Width - 8) }
    $popup.Location = New-Object Drawing.Point $left, ([math]::Max($screen.Top, [math]::Min($area.Top, $screen.Bottom - $popup.Height)))
    foreach ($target in @($popup, $readLabel, $translatedLabel)) { $target.Add_Click({ $this.FindForm().Close() }) }
    $popup.Show()
    $popup
}

# Selected-area Auto: while reading runs, $timer reads the chosen frame again and again, and a
# changed text is translated into the subtitle.
$autoFrame = $null
$autoScanJob = $null
$autoLastText = ''

function Start-AutoMenuScan {
    # One background OCR of the frame at a time, and none before a frame is chosen.
    if (-not $autoFrame -or $autoScanJob) { return }
    $script:autoScanJob = Start-Ocr (Copy-Screen $autoFrame)
}

function Update-AutoScan {
    if (-not $autoScanJob -or -not $autoScanJob.Handle.IsCompleted) { return }
    $job = $autoScanJob
    $script:autoScanJob = $null
    try {
        $read = Receive-Reading $job
        if ($read -and $read -ne $autoLastText) {
            $script:autoLastText = $read
            Set-Subtitle (Get-Translation $read)
        }
    } catch {
        Show-Step ('แปลอัตโนมัติไม่สำเร็จ: ' + $_.Exception.Message)
    }
}

# ---- Subtitle and voice -------------------------------------------------------------------------

$voiceOn = [bool]$config.Voice
$speech = New-Object System.Speech.Synthesis.SpeechSynthesizer
$thaiVoice = $speech.GetInstalledVoices() | Where-Object { $_.Enabled -and $_.VoiceInfo.Culture.Name -like 'th*' } | Select-Object -First 1
if ($thaiVoice) { $speech.SelectVoice($thaiVoice.VoiceInfo.Name) }
$speechQueue = New-Object System.Collections.Queue

$subSizes = @(16, 20, 26, 32, 40)
$subSize = [math]::Min($subSizes.Count, [math]::Max(1, [int]$config.SubtitleSize))
$subVisible = $true
$subtitleLastText = ''
$workArea = [Windows.Forms.Screen]::PrimaryScreen.WorkingArea
$subCentre = New-Object Drawing.Point ([int]($workArea.Left + $workArea.Width / 2)), ($workArea.Bottom - 90)
$subForm = New-Object OverlayForm
$subForm.BackColor = [Drawing.Color]::Black
$subForm.Opacity = 0.85
$subView = New-Object Windows.Forms.Label
$subView.Dock = 'Fill'
$subView.ForeColor = [Drawing.Color]::White
$subView.TextAlign = 'MiddleCenter'
$subView.Font = New-Object Drawing.Font 'Leelawadee UI', ([single]$subSizes[$subSize - 1])
$subForm.Controls.Add($subView)

function Update-SubtitleLayout {
    # Sized to the text, at most four fifths of the screen wide, around $subCentre.
    $screen = [Windows.Forms.Screen]::FromPoint($subCentre).WorkingArea
    $size = [Windows.Forms.TextRenderer]::MeasureText($subView.Text, $subView.Font, (New-Object Drawing.Size ([int]($screen.Width * 0.8)), 0), [Windows.Forms.TextFormatFlags]'WordBreak')
    $subForm.ClientSize = New-Object Drawing.Size ($size.Width + 24), ($size.Height + 12)
    $subForm.Location = New-Object Drawing.Point ($subCentre.X - [int]($subForm.Width / 2)), ($subCentre.Y - [int]($subForm.Height / 2))
}

function Show-Subtitle {
    $subView.Text = $subtitleLastText
    Update-SubtitleLayout
    if ($subtitleLastText) { $subForm.Show() } else { $subForm.Hide() }
}

function Set-Subtitle([string]$text, [bool]$silent) {
    # Always recorded; shown while subtitles are on; spoken while the voice is on, unless silent.
    $script:subtitleLastText = $text
    if ($subVisible) { Show-Subtitle }
    if ($voiceOn -and -not $silent) { $speechQueue.Enqueue($text) }
}

function Set-SubtitleVisible([bool]$visible) {
    # Hidden subtitles keep the voice: audio only. Shown again, they bring back the last text.
    $script:subVisible = $visible
    $barSubtitle.Checked = $visible
    if ($visible) { Show-Subtitle } else { $subForm.Hide() }
}

function Step-SubtitleSize {
    $script:subSize = $subSize % $subSizes.Count + 1
    $subView.Font = New-Object Drawing.Font $subView.Font.FontFamily, ([single]$subSizes[$subSize - 1])
    Update-SubtitleLayout
}

function Set-Voice([bool]$on) {
    $script:voiceOn = $on
    $barVoice.Checked = $on
    if (-not $on) {
        $speechQueue.Clear()
        $speech.SpeakAsyncCancelAll()
    }
}

# ---- Full-page translation ----------------------------------------------------------------------

$barPage = $null
$pageTask = $null

function Start-PageTranslation {
    # A second press while Google is busy does nothing.
    if ($pageTask -or [GoogleLens]::Instance.Busy) { return }
    $script:pageScreen = [Windows.Forms.Screen]::FromControl($bar).Bounds
    $path = Join-Path $appDataRoot 'page.png'
    $shot = Copy-Screen $pageScreen
    $shot.Save($path, [Drawing.Imaging.ImageFormat]::Png)
    $shot.Dispose()
    $script:pageTask = [GoogleLens]::Instance.TranslateAsync($path, $config.TargetLanguage)
}

function Update-Page {
    if (-not $pageTask) { return }
    if (-not $pageTask.IsCompleted) {
        Show-Step ('แปลทั้งหน้า: ' + [GoogleLens]::Instance.Step)
        return
    }
    $task = $pageTask
    $script:pageTask = $null
    Show-Step ''
    if ($task.Status -ne 'RanToCompletion') {
        [Windows.Forms.MessageBox]::Show('แปลทั้งหน้าไม่สำเร็จ' + "`n" + $task.Exception.InnerException.Message, $appTitle) | Out-Null
        return
    }
    # The translated picture covers that screen until it is clicked.
    $script:barPage = New-Object OverlayForm
    $barPage.Bounds = $pageScreen
    $barPage.BackgroundImageLayout = 'Stretch'
    $barPage.BackgroundImage = [Drawing.Image]::FromStream((New-Object IO.MemoryStream (, $task.Result)))
    $barPage.Add_Click({
        $barPage.Close()
        $script:barPage = $null
    })
    $barPage.Show()
}

function Show-Step([string]$step) {
    if ($step -ne $shownStep) {
        $script:shownStep = $step
        $bar.ShowStatus($step)
    }
}

# ---- Updates ------------------------------------------------------------------------------------

$updateCheck = $null

function Update-UpdateCheck {
    # The copy that installed this version may still be ending; its file goes once it can.
    if ($appUpdateReadyPath) {
        try {
            [IO.File]::Delete($appUpdateReadyPath)
            $script:appUpdateReadyPath = $null
        } catch { }
    }
    if (-not $updateCheck -or -not $updateCheck.IsCompleted) { return }
    $check = $updateCheck
    $script:updateCheck = $null
    # No newer version, or the server could not be reached: nothing to ask.
    if ($check.Status -ne 'RanToCompletion' -or -not $check.Result) { return }
    if ([Windows.Forms.MessageBox]::Show('มีเวอร์ชันใหม่ ' + $check.Result + ' ต้องการติดตั้งตอนนี้หรือไม่?', $appTitle, 'YesNo', 'Question') -eq 'Yes') {
        [UpdateService]::Install()
        Close-App
    }
}

# ---- The toolbar --------------------------------------------------------------------------------

$single = $false
$paused = $true
$started = $false
$barDim = $false
$barDo = @{
    1 = { Switch-Reading }
    2 = { Select-ScreenArea { param($rect) Start-Quick $rect } }
    3 = { Set-Voice (-not $voiceOn) }
    4 = { Set-SubtitleVisible (-not $subVisible) }
    5 = { Step-SubtitleSize }
    6 = { Set-BarDim (-not $barDim) }
    8 = { Start-PageTranslation }
    14 = {
        Select-ScreenArea {
            param($rect)
            $script:autoFrame = $rect
            $script:autoLastText = ''
            if ($paused) { Switch-Reading }
        }
    }
}
$barKeys = @{}
foreach ($id in $barDo.Keys) {
    $key = $config.Hotkeys."$id"
    if ($key) { $barKeys[$id] = [Windows.Forms.Keys]$key }
}

function Add-BarButton([int]$id, [string]$glyph, [string]$tip) {
    $button = $bar.AddButton($glyph, $tip + ' (' + $barKeys[$id] + ')')
    $button.Tag = $id
    $button.Add_Click({ & $barDo[$this.Tag] })
    $button
}

function Enter-SingleMode {
    # The floating toolbar alone, folded, with no main menu.
    $script:bar = [FloatingBar]::new($appLogoBytes, $appLogoFoldedBytes, $appEmojiSheetBytes)
    $script:barRead = Add-BarButton 1 'Play' 'เริ่ม/หยุดอ่านกรอบอัตโนมัติ'
    $null = Add-BarButton 2 'Magnifier' 'แปลด่วน: ลากเลือกบริเวณบนจอ'
    $script:barAutoFrame = Add-BarButton 14 'Frame' 'เลือกกรอบสำหรับแปลอัตโนมัติ'
    $null = Add-BarButton 8 'Page' 'แปลทั้งหน้าจอ'
    $script:barVoice = Add-BarButton 3 'Megaphone' 'เสียงพากย์ เปิด/ปิด'
    $script:barSubtitle = Add-BarButton 4 'Subtitle' 'ซับไตเติล เปิด/ปิด'
    $null = Add-BarButton 5 'TextSize' 'เปลี่ยนขนาดซับไตเติล'
    $script:barEye = Add-BarButton 6 'Eye' 'ถนอมสายตา: ทำให้แถบจางลง'
    $script:barDonate = $bar.AddButton('Star', 'สนับสนุนผู้พัฒนา')
    $barDonate.Add_Click({ Show-Donate })
    $barVoice.Checked = $voiceOn
    $barSubtitle.Checked = $subVisible
    $bar.Add_Click({ Set-BarFolded (-not $bar.Folded) })
    $bar.CloseButton.Add_Click({ Close-App })
    $bar.Add_HotKey({ param($id) if ($barDo.ContainsKey($id)) { & $barDo[$id] } })
    $script:keysTaken = @(foreach ($id in ($barKeys.Keys | Sort-Object)) { if (-not $bar.RegisterHotKey($id, $barKeys[$id])) { $barKeys[$id] } })
    $bar.Fold($true)
    $bar.Location = New-Object Drawing.Point ([int]($workArea.Left + $workArea.Width / 2)), ($workArea.Top + 8)
    $bar.Show()
    $script:single = $true
    [StartSplash]::Close()
    if ($keysTaken) { $bar.ShowStatus('ปุ่มลัดที่โปรแกรมอื่นใช้อยู่: ' + ($keysTaken -join ', ')) }
    $timer.Start()
    $floatTimer.Start()
    $speechTimer.Start()
}

function Switch-Reading {
    # Id 1: the first press starts reading, later presses pause and resume it.
    $script:started = $true
    $script:paused = -not $paused
    $barRead.Glyph = if ($paused) { 'Play' } else { 'Pause' }
    if (-not $paused -and -not $autoFrame) { $bar.ShowStatus('กดปุ่มกรอบเพื่อเลือกบริเวณที่จะอ่าน') }
}

function Set-BarDim([bool]$on) {
    $script:barDim = $on
    $bar.Dimmed = $on
    $barEye.Checked = $on
}

function Set-BarFolded([bool]$fold) {
    # Folding turns eye-dim off; unfolding does not turn it back on.
    $bar.Fold($fold)
    if ($fold) { Set-BarDim $false }
}

function Show-Donate {
    # The QR picture and the message, where the build carries them.
    $window = New-Object Windows.Forms.Form -Property @{ Text = $appTitle; StartPosition = 'CenterScreen'; TopMost = $true; FormBorderStyle = 'FixedDialog'; MaximizeBox = $false; MinimizeBox = $false; AutoSize = $true; AutoSizeMode = 'GrowAndShrink' }
    $panel = New-Object Windows.Forms.FlowLayoutPanel -Property @{ FlowDirection = 'TopDown'; AutoSize = $true; Padding = (New-Object Windows.Forms.Padding 12) }
    if ($appDonateQrBytes) { $panel.Controls.Add((New-Object Windows.Forms.PictureBox -Property @{ Image = [Drawing.Image]::FromStream((New-Object IO.MemoryStream (, $appDonateQrBytes))); SizeMode = 'AutoSize' })) }
    $message = if ($appDonateMessageBytes) { [Text.Encoding]::UTF8.GetString($appDonateMessageBytes).TrimStart([char]0xFEFF) } else { 'ขอบคุณที่ใช้งานและสนับสนุนผู้พัฒนา' }
    $panel.Controls.Add((New-Object Windows.Forms.Label -Property @{ Text = $message; AutoSize = $true; MaximumSize = (New-Object Drawing.Size 360, 0); Font = (New-Object Drawing.Font 'Leelawadee UI', 11) }))
    $window.Controls.Add($panel)
    $script:donateForm = $window
    $window.Show()
}

function Close-App {
    foreach ($each in @($timer, $floatTimer, $speechTimer)) { $each.Stop() }
    $speech.SpeakAsyncCancelAll()
    foreach ($window in @($barPage, $donateForm, $quick.Form, $subForm, $bar)) { if ($window) { $window.Close() } }
    $form.Close()
    [System.Windows.Forms.Application]::ExitThread()
}

# ---- Timers -------------------------------------------------------------------------------------

$timer = New-Object Windows.Forms.Timer
$timer.Interval = 400
$timer.Add_Tick({
    Update-Quick
    Update-Page
    Update-UpdateCheck
    Update-AutoScan
    if ($started -and -not $paused) { Start-AutoMenuScan }
})

$floatTimer = New-Object Windows.Forms.Timer
$floatTimer.Interval = 1000
$floatTimer.Add_Tick({
    # A second launch sets the show event: the bar comes back unfolded.
    if ($appShowEvent -and $appShowEvent.WaitOne(0)) {
        Set-BarFolded $false
        $bar.Show()
    }
    # Games that take the top make the bar and the subtitle claim it back.
    foreach ($window in @($bar, $subForm)) { if ($window.Visible) { $window.KeepOnTop() } }
})

$speechTimer = New-Object Windows.Forms.Timer
$speechTimer.Interval = 250
$speechTimer.Add_Tick({ if ($speechQueue.Count -and $speech.State -eq 'Ready') { $null = $speech.SpeakAsync([string]$speechQueue.Dequeue()) } })

# ---- The hidden lifetime host -------------------------------------------------------------------

# The message loop runs as long as this form lives; it is never seen and holds no controls.
$form = New-Object Windows.Forms.Form
$form.ShowInTaskbar = $false
$form.FormBorderStyle = 'None'
$form.StartPosition = 'Manual'
$form.Location = New-Object Drawing.Point (-32000), (-32000)
$form.Size = New-Object Drawing.Size 1, 1
$form.Opacity = 0
$form.Add_Shown({
    $form.Hide()
    [GoogleLens]::Instance.Warm()
    if ($appUpdateReadyPath) { [Windows.Forms.MessageBox]::Show('อัปเดตเป็นเวอร์ชันใหม่เรียบร้อยแล้ว', $appTitle) | Out-Null }
    $script:updateCheck = [UpdateService]::CheckAsync()
})
# Start the floating toolbar without a main menu.
$form.Add_Load({ Enter-SingleMode })
[System.Windows.Forms.Application]::Run($form)
