/*
 * Runs Windows OCR through one long-lived PowerShell worker that takes one JSON request per stdin
 * line and answers with one JSON line on stdout. ReadAsync starts the worker when needed by
 * copying an embedded script to a temp file and launching powershell.exe on it. It then rewrites
 * the request's Language through WindowsOcrLanguage and waits up to 12 seconds for the reply,
 * parsed as Result. A one-slot semaphore serializes reads and resets on the shared process. Any
 * failure kills the worker so the next call starts fresh; DisposeAsync also deletes the script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// A long-lived PowerShell host for Windows OCR. The worker process is started once
/// and re-used for later requests until it fails or is reset.
/// </summary>
public sealed class WindowsChatOcr : IChatOcrEngine, IAsyncDisposable
{
    /// <summary>
    /// Requests and replies share one stdin/stdout pair, so overlapping callers would read each
    /// other's reply lines.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim gate = new(1, 1);
    private System.Diagnostics.Process? process;
    /// <summary>
    /// Chosen once per instance, so worker restarts overwrite the same temp file and DisposeAsync
    /// has one file to delete.
    /// </summary>
    private string? scriptPath;
    public string EngineName => "Windows.Media.Ocr";
    /// <summary>
    /// Goes through ReadAsync's worker and lock; only the request's flag differs from a normal
    /// read.
    /// </summary>
    public Task<Result> ProbeLanguageAsync(
        string language,
        System.Threading.CancellationToken token) => ReadAsync(new { Language = language, probeOnly = true }, token);

    public async Task ResetAsync(System.Threading.CancellationToken token)
    {
        // Taking the gate keeps the kill from landing in the middle of a request.
        await gate.WaitAsync(token);
        try { StopWorker(); }
        finally { gate.Release(); }
    }

    public async Task<Result> WarmUpAsync(string language, System.Threading.CancellationToken token) =>
        await ReadAsync(new { Language = language, warmupOnly = true }, token);

    public async Task<Result> ReadAsync(object request, System.Threading.CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            // The HasExited check also catches a worker that died between calls.
            if (process is null || process.HasExited)
            {
                using var resource = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Echo.WindowsOcr")!;
                using var reader = new StreamReader(resource);
                scriptPath ??= Path.Combine(Path.GetTempPath(), $"echo-ocr-worker-{Guid.NewGuid():N}.ps1");
                var script = scriptPath;
                var content = await reader.ReadToEndAsync(token);
                // The byte order mark matters because Windows PowerShell reads a script without
                // one in the ANSI code page, which would garble non-ASCII text.
                await File.WriteAllTextAsync(script, content, new UTF8Encoding(true), token);
                var powershell = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe");
                var start = new ProcessStartInfo(powershell) {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
                };
                // ArgumentList quotes each item separately; Bypass lets the temp script run
                // whatever the execution policy is.
                foreach (var value in new[] { "-NoLogo", "-NoProfile", "-NonInteractive",
                    "-ExecutionPolicy", "Bypass", "-File", script })
                {
                    start.ArgumentList.Add(value);
                }
                process = Process.Start(start)!;
                // Stderr is drained and discarded so a full error pipe can't stall the worker.
                _ = process.StandardError.ReadToEndAsync();
            }
            // A mutable JSON node lets Language be replaced. For example "zh_Hant" becomes
            // "zh-TW", while an unmapped value is sent unchanged.
            var node = JsonSerializer.SerializeToNode(request)!.AsObject();
            if (node["Language"]?.GetValue<string?>() is { } language) {
                node["Language"] = WindowsOcrLanguage.CapabilityTag(language) ?? language;
            }
            await process.StandardInput.WriteLineAsync(node.ToJsonString().AsMemory(), token);
            // Without the flush the buffered line might never reach the worker, and the read below
            // would time out.
            await process.StandardInput.FlushAsync(token);
            // On a timeout the catch kills the worker, so a late reply can't be taken as the next
            // request's answer.
            var line = await process.StandardOutput.ReadLineAsync(token)
                .AsTask().WaitAsync(TimeSpan.FromSeconds(12), token);
            // A null line means stdout reached end of stream, so the worker has exited.
            return line is null
                ? throw new IOException("Windows OCR 工作进程已退出。")
                : JsonSerializer.Deserialize<Result>(line)!;
        }
        catch
        {
            // Runs on cancellation too, and the original exception is rethrown.
            StopWorker();
            throw;
        }
        finally { gate.Release(); }
    }
    private void StopWorker()
    {
        if (process is not null) {
            // Kill can throw if the process exits right after the HasExited check, so the error is
            // ignored.
            try { if (!process.HasExited) process.Kill(); } catch { }
            process.Dispose();
            process = null;
        }
    }

    public ValueTask DisposeAsync()
    {
        StopWorker();
        if (scriptPath is not null) {
            try { File.Delete(scriptPath); } catch { }
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Shape of the worker's reply. Default System.Text.Json matching of property names is
    /// case-sensitive.
    /// </summary>
    public sealed record Result(string[] Lines, string Error, OcrChatLine[]? Details = null,
        bool Skipped = false, double EngineLoadMs = 0, double RecognitionMs = 0,
        string? DebugCapturePath = null, string? DebugError = null,
        bool LanguageAvailable = false, string[]? AvailableLanguages = null);
}
/// <summary>Maps the user's common text-language choices to Windows OCR capability tags.</summary>
internal static class WindowsOcrLanguage
{
    /// <summary>
    /// Keys match case-insensitively, and each value is a tag the worker accepts.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Capabilities =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["zh"] = "zh-CN", ["zh-hans"] = "zh-CN", ["zh-hans-cn"] = "zh-CN",
            ["zh-hant"] = "zh-TW", ["zh-hant-tw"] = "zh-TW", ["zh-hk"] = "zh-TW", ["zh-hant-hk"] = "zh-TW", ["yue"] = "zh-TW",
            ["ja"] = "ja-JP", ["en"] = "en-US", ["ko"] = "ko-KR", ["it"] = "it-IT",
            ["de"] = "de-DE", ["fr"] = "fr-FR", ["es"] = "es-ES", ["pt"] = "pt-BR",
            ["ru"] = "ru-RU", ["nl"] = "nl-NL", ["pl"] = "pl-PL", ["sv"] = "sv-SE",
            ["da"] = "da-DK", ["fi"] = "fi-FI", ["nb"] = "nb-NO", ["tr"] = "tr-TR",
            ["el"] = "el-GR", ["cs"] = "cs-CZ", ["hu"] = "hu-HU", ["ro"] = "ro-RO", ["sk"] = "sk-SK"
        };

    /// <summary>
    /// Tries an exact key, then an already-valid tag, then shorter prefixes. For example "en_GB"
    /// becomes "en-GB", misses both lookups, and is trimmed to "en", giving "en-US". "xx" has no
    /// dash, so it returns null.
    /// </summary>
    internal static string? CapabilityTag(string language)
    {
        var tag = language.Trim().Replace('_', '-');
        if (Capabilities.TryGetValue(tag, out var mapped)) return mapped;
        if (Capabilities.Values.Contains(tag, StringComparer.OrdinalIgnoreCase)) return tag;
        // Requiring a split point above zero ends the loop at a leading dash or when no dash
        // remains.
        while (tag.LastIndexOf('-') is > 0 and var split)
        {
            tag = tag[..split];
            if (Capabilities.TryGetValue(tag, out mapped)) return mapped;
        }
        return null;
    }

    internal static string DisplayName(string language)
    {
        // Only the primary subtag is used, so "pt-BR" and "pt_PT" share a name, and unknown
        // languages come back unchanged.
        var primary = language.Split('-', '_')[0].ToLowerInvariant();
        return primary switch
        {
            "en" => "英语", "ja" => "日语", "zh" => "中文", "it" => "意大利语", "ko" => "韩语",
            "de" => "德语", "fr" => "法语", "es" => "西班牙语", "pt" => "葡萄牙语", "ru" => "俄语",
            _ => language,
        };
    }

    internal static bool IsAllowedCapabilityTag(string tag) =>
        Capabilities.Values.Contains(tag, StringComparer.OrdinalIgnoreCase);
}
