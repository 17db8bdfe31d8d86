# Windows OCR worker (embedded resource "Echo.WindowsOcr").
# WindowsChatOcr writes this script to a temp file, starts it with Windows PowerShell and sends one
# JSON request per line on stdin; every request is answered with exactly one JSON line on stdout.
# Request fields (names are matched without case):
#   Language    capability tag such as "en-US" or "zh-CN"
#   image       base64 of tightly packed BGRA pixels, width * height * 4 bytes
#   width, height
#   probeOnly   only report whether the language is installed
#   warmupOnly / warmup   load the engine and, when a size is given, run it once on a blank frame
# Reply fields are those of WindowsChatOcr.Result: Lines, Error, Details (Text, X, Y, Width,
# Height in frame pixels), Skipped, EngineLoadMs, RecognitionMs, DebugError, LanguageAvailable,
# AvailableLanguages.

$ErrorActionPreference = 'Stop'
# The standard streams are opened directly, so the host's console code page never applies.
$utf8 = New-Object System.Text.UTF8Encoding $false
$stdin = New-Object System.IO.StreamReader ([Console]::OpenStandardInput()), $utf8
$stdout = New-Object System.IO.StreamWriter ([Console]::OpenStandardOutput()), $utf8
$stdout.AutoFlush = $true
# Some hosts add type data that makes arrays serialize as {"value":…,"Count":…}.
Remove-TypeData System.Array -ErrorAction SilentlyContinue

Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Media.Ocr.OcrResult, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.SoftwareBitmap, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Globalization.Language, Windows.Foundation, ContentType = WindowsRuntime]

$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object {
    $_.Name -eq 'AsTask' -and $_.IsGenericMethod -and $_.GetParameters().Count -eq 1 -and
    $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
} | Select-Object -First 1

function Wait-Operation($operation, [Type] $resultType) {
    $task = $asTask.MakeGenericMethod($resultType).Invoke($null, @($operation))
    $null = $task.Wait(-1)
    return $task.Result
}

$engines = @{}

function Get-AvailableLanguages {
    $tags = New-Object 'System.Collections.Generic.List[string]'
    foreach ($language in [Windows.Media.Ocr.OcrEngine]::AvailableRecognizerLanguages) {
        $tags.Add($language.LanguageTag)
    }
    return ,$tags.ToArray()
}

function New-Reply {
    return [ordered]@{
        Lines = [string[]]@()
        Error = ''
        Details = $null
        Skipped = $false
        EngineLoadMs = 0.0
        RecognitionMs = 0.0
        DebugCapturePath = $null
        DebugError = $null
        LanguageAvailable = $false
        AvailableLanguages = [string[]]@()
    }
}

function Invoke-Request($request, $reply) {
    $tag = [string] $request.Language
    if ([string]::IsNullOrWhiteSpace($tag)) {
        $reply.Error = '未指定聊天识别语言。'
        return
    }
    $language = New-Object Windows.Globalization.Language $tag
    $reply.LanguageAvailable = [Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($language)
    # The installed list answers probes and a missing language; frames, read several times a
    # second, skip it.
    if ($request.probeOnly -or -not $reply.LanguageAvailable) {
        $reply.AvailableLanguages = Get-AvailableLanguages
    }
    if ($request.probeOnly) {
        $reply.Skipped = $true
        return
    }
    if (-not $reply.LanguageAvailable) {
        $reply.Error = "未安装 Windows 文字识别语言组件（$tag）。"
        return
    }

    # One engine per language stays loaded for the life of the worker.
    $engine = $engines[$tag]
    if ($null -eq $engine) {
        $load = [System.Diagnostics.Stopwatch]::StartNew()
        $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($language)
        $reply.EngineLoadMs = $load.Elapsed.TotalMilliseconds
        if ($null -eq $engine) {
            $reply.Error = "Windows 文字识别无法加载语言（$tag）。"
            return
        }
        $engines[$tag] = $engine
    }

    $width = [int] $request.width
    $height = [int] $request.height
    $warmup = [bool] $request.warmup -or [bool] $request.warmupOnly
    if ($warmup) {
        $reply.Skipped = $true
        # Without a size the engine is only loaded.
        if ($width -le 0 -or $height -le 0) { return }
        $pixels = New-Object byte[] ($width * $height * 4)
    }
    else {
        if ($width -le 0 -or $height -le 0 -or [string]::IsNullOrEmpty([string] $request.image)) {
            $reply.Error = '聊天截图为空。'
            return
        }
        $pixels = [Convert]::FromBase64String([string] $request.image)
        if ($pixels.Length -ne $width * $height * 4) {
            $reply.Error = '聊天截图尺寸不符。'
            return
        }
    }
    $maximum = [Windows.Media.Ocr.OcrEngine]::MaxImageDimension
    if ($width -gt $maximum -or $height -gt $maximum) {
        $reply.Error = "聊天区域过大，请缩小到 $maximum 像素以内。"
        return
    }

    $buffer = [System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions]::AsBuffer($pixels)
    $bitmap = [Windows.Graphics.Imaging.SoftwareBitmap]::CreateCopyFromBuffer(
        $buffer, [Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8, $width, $height,
        [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied)
    try {
        $watch = [System.Diagnostics.Stopwatch]::StartNew()
        $result = Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
        $reply.RecognitionMs = $watch.Elapsed.TotalMilliseconds
    }
    finally {
        $bitmap.Dispose()
    }
    if ($warmup) { return }

    $lines = New-Object 'System.Collections.Generic.List[string]'
    $details = New-Object 'System.Collections.Generic.List[object]'
    foreach ($line in $result.Lines) {
        if ([string]::IsNullOrWhiteSpace($line.Text)) { continue }
        # A line's box is the union of its words' boxes.
        $left = [double]::MaxValue; $top = [double]::MaxValue
        $right = [double]::MinValue; $bottom = [double]::MinValue
        foreach ($word in $line.Words) {
            $box = $word.BoundingRect
            $left = [Math]::Min($left, $box.X)
            $top = [Math]::Min($top, $box.Y)
            $right = [Math]::Max($right, $box.X + $box.Width)
            $bottom = [Math]::Max($bottom, $box.Y + $box.Height)
        }
        if ($right -lt $left) { continue }
        $lines.Add($line.Text)
        $details.Add([ordered]@{
            Text = $line.Text
            X = $left
            Y = $top
            Width = $right - $left
            Height = $bottom - $top
        })
    }
    $reply.Lines = $lines.ToArray()
    $reply.Details = $details.ToArray()
}

while ($true) {
    $text = $stdin.ReadLine()
    if ($null -eq $text) { break }
    if ([string]::IsNullOrWhiteSpace($text)) { continue }
    $reply = New-Reply
    try {
        Invoke-Request (ConvertFrom-Json $text) $reply
    }
    catch {
        $reply.Error = 'Windows 文字识别失败，请重试。'
        $reply.DebugError = $_.Exception.Message
    }
    $stdout.WriteLine((ConvertTo-Json -InputObject $reply -Compress -Depth 5))
}
