using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// One preview clip of a voice. DownloadPath is relative to the service, or an absolute address
/// of a file host.
/// </summary>
public sealed record CommercialVoicePreview(
    string ModelId,
    string VoiceId,
    string Text,
    string ContentType,
    string Sha256,
    string DownloadPath);

public sealed record CommercialVoicePreviewSnapshot(
    int SchemaVersion,
    DateTimeOffset SavedAt,
    CommercialVoicePreview[] Previews);

/// <summary>
/// Local copies of the voice preview clips for each target language. The list comes from the
/// account API; each clip is downloaded once, checked against its SHA-256 and stored under that
/// hash, so a changed clip gets a new file and an unchanged one is not fetched again.
/// </summary>
public sealed class CommercialVoicePreviewCache {
    private readonly HttpClient client;
    private readonly Func<HttpMethod, string, HttpCompletionOption, CancellationToken, Task<HttpResponseMessage>> authorizedSender;
    private readonly string root;
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    public CommercialVoicePreviewCache(HttpClient client,
        Func<HttpMethod, string, HttpCompletionOption, CancellationToken, Task<HttpResponseMessage>> authorizedSender,
        string? rootDirectory = null) {
        this.client = client;
        this.authorizedSender = authorizedSender;
        root = Path.GetFullPath(rootDirectory ?? utils.EchoAppData.PathFor("voice-previews"));
    }

    /// <summary>
    /// Null when the language has no preview of this voice, or the stored clip no longer matches
    /// its hash.
    /// </summary>
    public TtsAudioResult? TryLoad(string language, string modelId, string voiceId) {
        if (!IsSafeSegment(language)) return null;
        CommercialVoicePreview? preview = CommercialCacheFile.Read<CommercialVoicePreviewSnapshot>(IndexPath(language))?
            .Previews?.FirstOrDefault(item => item is not null
                && item.ModelId.Equals(modelId, StringComparison.OrdinalIgnoreCase)
                && item.VoiceId.Equals(voiceId, StringComparison.OrdinalIgnoreCase));
        if (preview is null || !IsValid(preview)) return null;
        byte[] audio;
        try { audio = File.ReadAllBytes(AudioPath(preview.Sha256)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
        return Hash(audio).Equals(preview.Sha256, StringComparison.OrdinalIgnoreCase)
            ? new TtsAudioResult(audio, preview.ContentType, "commercial-preview", preview.ModelId,
                preview.VoiceId, language, preview.Text ?? "", TimeSpan.Zero)
            : null;
    }

    /// <summary>
    /// Best effort: the client synchronisation and sign-in await this, so a failure is logged and
    /// the previous copies stay in use.
    /// </summary>
    public async Task RefreshAsync(string language, CancellationToken cancellationToken = default) {
        if (!IsSafeSegment(language)) return;
        try {
            await refreshGate.WaitAsync(cancellationToken);
            try {
                using HttpResponseMessage response = await authorizedSender(HttpMethod.Get,
                    "api/v1/tts/voice-previews?language=" + Uri.EscapeDataString(language),
                    HttpCompletionOption.ResponseContentRead, cancellationToken);
                // A service without previews for this language answers 404.
                if (response.StatusCode == HttpStatusCode.NotFound) return;
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"试听音频目录读取失败（HTTP {(int)response.StatusCode}）。");
                CommercialVoicePreview[] previews = (await response.Content
                    .ReadFromJsonAsync<CommercialVoicePreview[]>(cancellationToken) ?? []).Where(IsValid).ToArray();
                foreach (CommercialVoicePreview preview in previews)
                    if (!File.Exists(AudioPath(preview.Sha256)))
                        try { await DownloadAsync(preview, cancellationToken); }
                        catch (InvalidDataException) {
                            utils.DiagnosticLog.Warning("voice-preview", "试听音频校验失败，已跳过；音色=" + preview.VoiceId);
                        }
                await CommercialCacheFile.WriteAsync(IndexPath(language),
                    new CommercialVoicePreviewSnapshot(1, DateTimeOffset.UtcNow, previews), cancellationToken);
            } finally {
                refreshGate.Release();
            }
        } catch (Exception exception) when (exception is HttpRequestException or IOException
            or JsonException or NotSupportedException or InvalidOperationException
            or UnauthorizedAccessException or OperationCanceledException) {
            utils.DiagnosticLog.Warning("voice-preview",
                "试听音频同步失败，保留本地副本；错误=" + exception.GetType().Name);
        }
    }

    private async Task DownloadAsync(CommercialVoicePreview preview, CancellationToken cancellationToken) {
        // Clips on the service itself go through the authorised sender; a file host gets a plain
        // request without the account token.
        using HttpResponseMessage response = Uri.IsWellFormedUriString(preview.DownloadPath, UriKind.Absolute)
            ? await client.GetAsync(preview.DownloadPath, HttpCompletionOption.ResponseContentRead, cancellationToken)
            : await authorizedSender(HttpMethod.Get, preview.DownloadPath.TrimStart('/'),
                HttpCompletionOption.ResponseContentRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"试听音频下载失败（HTTP {(int)response.StatusCode}）。");
        byte[] audio = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!Hash(audio).Equals(preview.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("试听音频 SHA-256 校验失败。");
        await CommercialCacheFile.WriteBytesAsync(AudioPath(preview.Sha256), audio, cancellationToken);
    }

    private string IndexPath(string language) => Path.Combine(root, "index-" + language + ".json");

    private string AudioPath(string sha256) => Path.Combine(root, "audio", sha256.ToLowerInvariant() + ".bin");

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static bool IsValid(CommercialVoicePreview? preview) => preview is not null
        && !string.IsNullOrWhiteSpace(preview.ModelId) && !string.IsNullOrWhiteSpace(preview.VoiceId)
        && !string.IsNullOrWhiteSpace(preview.DownloadPath) && !string.IsNullOrWhiteSpace(preview.ContentType)
        && preview.Sha256 is { Length: 64 } && preview.Sha256.All(Uri.IsHexDigit);

    /// <summary>
    /// Language ids become file names, so only letters, digits, '-' and '_' are allowed.
    /// </summary>
    private static bool IsSafeSegment(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 32
        && value.All(character => char.IsLetterOrDigit(character) || character is '-' or '_');
}
