/*
 * Sends one text-to-speech request to the provider's multimodal generation endpoint and returns
 * the audio bytes with metadata. SynthesizeAsync checks the request against the catalog's voice
 * list and resolves a credential for each call. It records the attempt through UsageAttempt, then
 * takes the audio either inline as base64 or from a returned URL. The same HTTP client serves the
 * API call and the audio download, and it is disposed here only when this class created it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.tts;

public sealed class AlibabaTtsService : ITtsService, IDisposable
{
    /// <summary>
    /// Called on each synthesis with the model ID and the service kind, so credentials are looked
    /// up per request rather than cached.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<AlibabaRecognitionCredentials?>> resolveCredential;
    private readonly HttpClient client;
    /// <summary>
    /// True only when this instance created the client; Dispose releases it only then, leaving a
    /// caller's client open.
    /// </summary>
    private readonly bool ownsClient;

    public AlibabaTtsService(CloudRecognitionCredentialStore? credentials = null, HttpClient? client = null)
    {
        var store = credentials ?? new CloudRecognitionCredentialStore();
        resolveCredential = store.LoadAlibabaAsync;
        this.client = client ?? CreateDefaultClient();
        ownsClient = client == null;
    }

    /// <summary>
    /// Lets a caller supply the credential lookup directly instead of a credential store.
    /// </summary>
    internal AlibabaTtsService(Func<string, string, CancellationToken, Task<AlibabaRecognitionCredentials?>> resolveCredential,
        HttpClient? client)
    {
        this.resolveCredential = resolveCredential;
        this.client = client ?? CreateDefaultClient();
        ownsClient = client == null;
    }

    private static HttpClient CreateDefaultClient() => ClientNetwork.CreateHttpClient(TimeSpan.FromSeconds(45));

    public string Name { get; } = "阿里百炼TTS";

    public async Task<TtsAudioResult> SynthesizeAsync(TtsSynthesisRequest request,
        CancellationToken cancellationToken = default)
    {
        Validate(request);
        var model = AlibabaTtsModelCatalog.Get(request.ModelId);
        if (!model.IsEnabled) throw new InvalidOperationException(model.UnavailableReason);
        var recordUsage = UsageAttempt.CaptureRecorder();
        var credential = await resolveCredential(request.ModelId, "tts", cancellationToken)
            ?? throw new InvalidOperationException("请填写程序目录中的运行环境.json。");
        var uri = AlibabaEndpointResolver.Api(credential,
            "/api/v1/services/aigc/multimodal-generation/generation", request.ModelId);
        string language = LanguageName(request.Language);
        var payload = new
        {
            model = request.ModelId,
            input = new { text = request.Text, voice = request.VoiceId, language_type = language }
        };
        string json = JsonSerializer.Serialize(payload);
        using var message = new HttpRequestMessage(HttpMethod.Post, uri);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential.ApiKey);
        message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var timer = Stopwatch.StartNew();
        // The attempt opens before the request is sent and is billed by the input text's character
        // count. Await using ends it when the method exits, whether by return or by exception.
        await using var attempt = await UsageAttempt.BeginAsync("tts", request.ModelId, uri,
            request.UsageContext, AlibabaCharacterBilling.Count(request.Text), 0, recordUsage);
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Best-effort parse, so token usage and the request ID are recorded even for error
        // responses; a body that is not JSON leaves them unset.
        try
        {
            using var observed = JsonDocument.Parse(body);
            attempt.Tokens = ModelTokenUsage.Read(observed.RootElement);
            attempt.UsageComplete = true;
            if (observed.RootElement.TryGetProperty("request_id", out var observedRequestId))
            {
                attempt.RequestId = observedRequestId.GetString();
            }
        }
        catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"TTS调用失败：HTTP {(int)response.StatusCode} · {SafeProviderMessage(body)}");
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        string requestId = root.TryGetProperty("request_id", out var rid) ? rid.GetString() ?? "" : "";
        if (!root.TryGetProperty("output", out var output) || !output.TryGetProperty("audio", out var audio))
            throw new InvalidOperationException("TTS响应中没有音频信息。");
        // Character usage counts as observed for every model except qwen-audio-3.1-tts-flash.
        attempt.CharacterUsageObserved = request.ModelId != "qwen-audio-3.1-tts-flash";
        byte[] encoded;
        // Inline base64 data takes priority. Only when it is absent or blank is an absolute URL
        // fetched, using the same client and cancellation token.
        if (audio.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(data.GetString()))
        {
            try { encoded = Convert.FromBase64String(data.GetString()!); }
            catch (FormatException exception) { throw new InvalidOperationException("TTS返回了无效的音频数据。", exception); }
        }
        else if (audio.TryGetProperty("url", out var url) && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var audioUri))
        {
            encoded = await client.GetByteArrayAsync(audioUri, cancellationToken);
        }
        else throw new InvalidOperationException("TTS响应没有可下载的音频地址。");
        // Empty audio is rejected before Success is set, so the attempt is never marked successful
        // for it.
        if (encoded.Length == 0) throw new InvalidOperationException("TTS返回了空音频。");
        timer.Stop();
        attempt.Success = true;
        // The elapsed time runs from before the attempt starts to after any URL download, and
        // CostUsageRecorded copies attempt.Covered.
        return new TtsAudioResult(encoded, DetectContentType(encoded), Name, request.ModelId,
            request.VoiceId, request.Language, request.Text, timer.Elapsed, requestId,
            ModelTokenUsage.Read(root))
        {
            CostUsageRecorded = attempt.Covered
        };
    }

    /// <summary>
    /// Builds the same shape as the payload in SynthesizeAsync, so the two must be edited together.
    /// </summary>
    public static object BuildPayloadForTest(TtsSynthesisRequest request) => new
    {
        model = request.ModelId,
        input = new { text = request.Text, voice = request.VoiceId, language_type = LanguageName(request.Language) }
    };

    private static void Validate(TtsSynthesisRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Text)) throw new ArgumentException("TTS文本不能为空。");
        // The limit counts the string's UTF-16 chars, so text over 600 is refused before any
        // network call.
        if (request.Text.Length > 600) throw new ArgumentException("TTS文本超过600个字符，请缩短后重试。");
        if (string.IsNullOrWhiteSpace(request.ModelId) || string.IsNullOrWhiteSpace(request.VoiceId))
            throw new ArgumentException("TTS模型和音色不能为空。");
        // The voice must appear in VoicesFor for this model and language, so a voice with no entry
        // for the target language is refused here rather than by the provider.
        if (!AlibabaTtsModelCatalog.VoicesFor(request.ModelId, request.Language)
            .Any(voice => voice.Id.Equals(request.VoiceId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("当前音色不支持所选模型或目标语言。");
    }

    /// <summary>
    /// Any code that does not normalize to ja, en or zh maps to Auto.
    /// </summary>
    private static string LanguageName(string language) => TtsModelDescriptor.NormalizeLanguage(language) switch
    {
        "ja" => "Japanese",
        "en" => "English",
        "zh" => "Chinese",
        _ => "Auto"
    };

    /// <summary>
    /// Checks leading bytes: RIFF at the start marks WAV and an ID3 tag marks MP3. Anything else,
    /// including MP3 without an ID3 header, is reported as a generic byte stream.
    /// </summary>
    private static string DetectContentType(ReadOnlySpan<byte> bytes) => bytes.Length >= 4 &&
        bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' ? "audio/wav"
        : bytes.Length >= 3 && bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3' ? "audio/mpeg"
        : "application/octet-stream";

    /// <summary>
    /// Prefers the provider's message field, then its code field. A body that is not JSON, or that
    /// has neither field, gets a generic hint about permissions, address and balance.
    /// </summary>
    private static string SafeProviderMessage(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("message", out var message))
                return message.GetString() ?? "服务返回错误";
            if (document.RootElement.TryGetProperty("code", out var code))
                return code.GetString() ?? "服务返回错误";
        }
        catch (JsonException) { }
        return "服务返回错误，请检查模型权限、地址和余额。";
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }
}
