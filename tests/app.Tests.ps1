# Checks src/app.ps1 with PowerShell's own parser, the anchors that Launcher's self-test and UI test
# replace, and runs the script's plain functions, taken from it through its syntax tree.
# Prints "N passed, N failed" and exits non-zero on a failure.
$ErrorActionPreference = 'Stop'
$path = Join-Path $PSScriptRoot '../src/app.ps1'
$tokens = $errors = $null
$ast = [System.Management.Automation.Language.Parser]::ParseFile($path, [ref]$tokens, [ref]$errors)
$script:passed = 0
$script:failed = 0
function Test-That([string]$name, [scriptblock]$check) {
    try {
        $outcome = & $check
        if ($outcome -ne $true) { throw "got: $outcome" }
        $script:passed++
    } catch {
        $script:failed++
        Write-Host "FAIL: $name - $_"
    }
}

Test-That 'app.ps1 parses' { $errors.Count -eq 0 }

Test-That 'the anchors stand as Launcher replaces them' {
    $text = [IO.File]::ReadAllText($path)
    $anchors = '# Start the floating toolbar without a main menu.', '$form.Add_Load({ Enter-SingleMode })', '$bar.Show()', '$subForm.Show()', '[System.Windows.Forms.Application]::Run($form)'
    $missing = @($anchors | Where-Object { -not $text.Contains($_) })
    # The message loop must be the script's last statement.
    $last = $ast.EndBlock.Statements[$ast.EndBlock.Statements.Count - 1].Extent.Text
    if ($missing) { "missing: $missing" } else { $last -eq '[System.Windows.Forms.Application]::Run($form)' }
}

foreach ($definition in $ast.FindAll({ param($node) $node -is [System.Management.Automation.Language.FunctionDefinitionAst] }, $false)) {
    if ($definition.Name -in 'Read-Pairs', 'Get-LineReading', 'Repair-ComicText', 'Get-Translation') { . ([scriptblock]::Create($definition.Extent.Text)) }
}

Test-That 'Get-LineReading orders blocks and joins their lines' {
    # Two speech bubbles on one row, given out of order: the left one reads first.
    $lines = @(
        [pscustomobject]@{ Text = 'THE VIL-'; X = 300; Y = 34; Width = 90; Height = 20 }
        [pscustomobject]@{ Text = 'HELLO THERE,'; X = 10; Y = 12; Width = 120; Height = 20 }
        [pscustomobject]@{ Text = 'WHERE IS'; X = 305; Y = 10; Width = 80; Height = 20 }
        [pscustomobject]@{ Text = 'FRIEND.'; X = 30; Y = 35; Width = 70; Height = 20 }
        [pscustomobject]@{ Text = 'LAGE?'; X = 310; Y = 58; Width = 60; Height = 20 }
        [pscustomobject]@{ Text = 'BELOW'; X = 20; Y = 200; Width = 60; Height = 20 })
    $reading = @(Get-LineReading $lines)
    ($reading -join '|') -ceq "HELLO THERE,`nFRIEND.|WHERE IS`nTHE VIL-`nLAGE?|BELOW"
}

Test-That 'Repair-ComicText joins hyphenated words, fixes learned words and makes sentence case' {
    $learned = Read-Pairs (Join-Path $PSScriptRoot 'ocr-learned.txt')
    (Repair-ComicText "WHERE IS`nTHE VIL-`nLAGE? NOW I KNOW THE WAV.") -ceq 'Where is the village? Now I know the way.' -and (Repair-ComicText "Keep it`nas it is") -ceq 'Keep it as it is'
}

Test-That 'Get-Translation puts glossary terms in and reads the translator''s answer' {
    $listener = [System.Net.HttpListener]::new()
    $port = Get-Random -Minimum 20000 -Maximum 60000
    $listener.Prefixes.Add("http://127.0.0.1:$port/")
    $listener.Start()
    $server = [PowerShell]::Create().AddScript({
        param($listener)
        $context = $listener.GetContext()
        $body = [Text.Encoding]::UTF8.GetBytes('[[["สวัสดี ","Hello ",null,null],["คุณมาริโอ","Mario-san",null,null]],null,"en"]')
        $context.Response.OutputStream.Write($body, 0, $body.Length)
        $context.Response.Close()
        $context.Request.QueryString['tl'] + '|' + $context.Request.QueryString['q']
    }).AddArgument($listener)
    $handle = $server.BeginInvoke()
    try {
        $config = [pscustomobject]@{ TargetLanguage = 'th'; TranslateUrl = "http://127.0.0.1:$port/t?tl={0}&q={1}" }
        $glossary = Read-Pairs (Join-Path $PSScriptRoot 'glossary.txt')
        $translated = Get-Translation 'Hello Mario'
        $asked = $server.EndInvoke($handle)
    } finally {
        $listener.Stop()
    }
    $translated -eq 'สวัสดี คุณมาริโอ' -and $asked -eq 'th|Hello Mario-san'
}

Write-Host "$passed passed, $failed failed"
if ($failed) { exit 1 }
