/*
 * Keeps one encrypted greeting clip per model, voice and language on disk. GetOrCreateAsync hashes
 * the request into a file name and holds a per-path semaphore while it tries TryLoadAsync. On a
 * miss it calls the supplied generator, checks the result against the request and writes a new
 * Entry through LocalDataProtection. A failed write is only logged, and the fresh audio is still
 * returned.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

/// <summary>Encrypted cache for fixed Personal Voice audition clips.</summary>
public sealed class VoiceAuditionCache
{
    /// <summary>
    /// This is part of both the hashed key and the stored entry, so changing it makes every
    /// existing file miss.
    /// </summary>
    private const int FormatVersion = 1;
    private const string Purpose = "voice-audition-cache-v1";
    /// <summary>
    /// This is static so that separate instances using the same root share one gate per file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private readonly string root;

    public VoiceAuditionCache(string? root = null) =>
        this.root = Path.GetFullPath(root ?? EchoAppData.PathFor("voice-auditions"));

    public async Task<TtsAudioResult> GetOrCreateAsync(
        string model, string voice, string language,
        Func<string, CancellationToken, Task<TtsAudioResult>> generate,
        CancellationToken cancellationToken = default)
    {
        language = language.Trim().ToLowerInvariant();
        var text = WelcomeText(language);
        // Model and voice are lowercased here, so "ModelA" and "modela" resolve to the same file.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{FormatVersion}\n{model.ToLowerInvariant()}\n{voice.ToLowerInvariant()}\n{language}\n{text}")));
        var path = Path.Combine(root, key + ".enc");
        var gate = Gates.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        // The gate is held across load, generation and write, so a second caller for the same clip
        // waits and then reads the file the first caller wrote.
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (await TryLoadAsync(path, model, voice, language, text, cancellationToken) is { } cached) return cached;
            var result = await generate(text, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // A result that is invalid, larger than 10 MiB, or reports a different model, voice,
            // language or text is rejected, so a mismatched clip is never stored under this key.
            if (!result.IsValid || result.Audio.Length > 10 * 1024 * 1024 ||
                !result.ModelId.Equals(model, StringComparison.OrdinalIgnoreCase) ||
                !result.VoiceId.Equals(voice, StringComparison.OrdinalIgnoreCase) ||
                !result.Language.Equals(language, StringComparison.OrdinalIgnoreCase) || result.Text != text)
                throw new InvalidDataException("试听生成结果与所选音色或语言不一致。");
            var entry = new Entry(FormatVersion, model, voice, language, text, result.ContentType,
                result.Audio, Convert.ToHexString(SHA256.HashData(result.Audio)));
            try
            {
                await LocalDataProtection.WriteAsync(path, JsonSerializer.SerializeToUtf8Bytes(entry), Purpose, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Warning("tts-audition", "试听缓存保存失败：" + ex.GetType().Name);
            }
            return result;
        }
        finally { gate.Release(); }
    }

    private static async Task<TtsAudioResult?> TryLoadAsync(
        string path, string model, string voice, string language, string text, CancellationToken token)
    {
        try
        {
            // As a worked size, 10 MiB of audio becomes about 13.3 MiB once base64-encoded in
            // JSON, so the 16 MiB ceiling leaves room for that plus encryption overhead.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024) return null;
            var entry = JsonSerializer.Deserialize<Entry>(LocalDataProtection.Unprotect(await File.ReadAllBytesAsync(path, token), Purpose));
            // Language is compared exactly because the caller already lowercased it. Any mismatch
            // or stale hash becomes a miss, and the file is regenerated and overwritten.
            if (entry is null || entry.Version != FormatVersion ||
                !string.Equals(entry.Model, model, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(entry.Voice, voice, StringComparison.OrdinalIgnoreCase) ||
                entry.Language != language || entry.Text != text || entry.Audio is not { Length: > 0 } ||
                !Convert.ToHexString(SHA256.HashData(entry.Audio)).Equals(entry.AudioHash, StringComparison.OrdinalIgnoreCase)) return null;
            return new TtsAudioResult(entry.Audio, entry.ContentType, "local-audition", model, voice,
                language, text, TimeSpan.Zero);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Unreadable, undecryptable or corrupt files count as misses, not errors.
            return null;
        }
    }

    /// <summary>
    /// Only the part before the first "-" or "_" is used, so "zh-CN" and "zh_tw" both give "zh".
    /// Unknown codes fall back to English.
    /// </summary>
    public static string WelcomeText(string language) =>
        language.ToLowerInvariant().Split('-', '_')[0] switch
        {
            "zh" => "欢迎来到回音石。", "yue" => "歡迎嚟到回音石。", "ja" => "エコーへようこそ。",
            "ko" => "에코에 오신 것을 환영합니다.", "de" => "Willkommen bei Echo.",
            "fr" => "Bienvenue sur Echo.", "es" => "Te damos la bienvenida a Echo.",
            "it" => "Benvenuto su Echo.", "pt" => "Bem-vindo ao Echo.",
            "ru" => "Добро пожаловать в Echo.", _ => "Welcome to Echo."
        };

    /// <summary>
    /// AudioHash is the uppercase hex SHA-256 of Audio.
    /// </summary>
    private sealed record Entry(int Version, string Model, string Voice, string Language,
        string Text, string ContentType, byte[] Audio, string AudioHash);
}
