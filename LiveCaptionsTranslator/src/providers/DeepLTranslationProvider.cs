using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

/// <summary>
/// DeepL text translation. Free-plan keys use the api-free host, paid keys the api host.
/// </summary>
public sealed class DeepLTranslationProvider : TranslationProviderBase, IDisposable
{
    /// <summary>
    /// Null properties are omitted, so a null source_lang is left out of the body rather than sent
    /// as null.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient client;
    private readonly string apiKey;
    private readonly Uri endpoint;
    /// <summary>
    /// Only a client created here is disposed; a supplied client belongs to its caller.
    /// </summary>
    private readonly bool ownsClient;

    public DeepLTranslationProvider(
        string apiKey,
        bool freeApi,
        HttpClient? client = null,
        Uri? endpoint = null)
    {
        this.apiKey = apiKey;
        this.client = client ?? ClientNetwork.CreateHttpClient(TimeSpan.FromSeconds(20));
        this.endpoint = endpoint ?? new Uri(freeApi
            ? "https://api-free.deepl.com/v2/translate"
            : "https://api.deepl.com/v2/translate");
        // This tests the parameter, not the field, so it records whether the caller supplied a
        // client.
        ownsClient = client is null;
    }

    public override string Name => "DeepL";

    protected override async Task<string> TranslateCoreAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // The key is checked on every call, so an empty key fails before any request is built or
        // recorded.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new TranslationProviderException(
                TranslationError.CredentialsMissing,
                "DeepL API Key 未配置。");
        }

        // DeepL detects the source itself when source_lang is left out.
        var payload = new
        {
            text = new[] { request.SourceText },
            source_lang = SourceCode(request.SourceLanguage),
            target_lang = TargetCode(request.TargetLanguage)
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("DeepL-Auth-Key", apiKey);
        message.Content = JsonContent.Create(payload, options: PayloadOptions);
        // The snapshot holds the exact serialized body, read before the content is sent.
        RecordRequestSnapshot(ModelRequestSnapshot.Capture(
            "llm",
            "deepl-translate-http",
            await message.Content.ReadAsStringAsync(cancellationToken),
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision));

        using var response = await client.SendAsync(message, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // 403 is a rejected key and 456 an exhausted character quota.
            throw new TranslationProviderException(
                (int)response.StatusCode == 403 ? TranslationError.CredentialsMissing : TranslationError.Provider,
                (int)response.StatusCode == 456
                    ? "DeepL 本月字符额度已用完。"
                    : $"DeepL 返回 HTTP {(int)response.StatusCode}。");
        }

        using var document = JsonDocument.Parse(body);
        // Only the first translation is read, since exactly one text is sent.
        if (!document.RootElement.TryGetProperty("translations", out var translations) ||
            translations.ValueKind != JsonValueKind.Array ||
            translations.GetArrayLength() == 0 ||
            !translations[0].TryGetProperty("text", out var translated))
        {
            throw new TranslationProviderException(
                TranslationError.InvalidResponse,
                "DeepL 响应中没有译文。");
        }
        // A JSON null text yields an empty string.
        return translated.GetString() ?? string.Empty;
    }

    private static string? SourceCode(string? language)
    {
        var code = TranslationPromptCatalog.NormalizeLanguage(language);
        // Empty or "auto" gives null, which PayloadOptions drops so DeepL detects the source; "en"
        // becomes "EN".
        return code is "" or "auto" ? null : code.ToUpperInvariant();
    }

    /// <summary>
    /// Chinese and English targets need a variant: traditional tags map to ZH-HANT, other Chinese
    /// to ZH-HANS, and English to EN-US.
    /// </summary>
    private static string TargetCode(string language)
    {
        // The variant is read from the raw tag, because the switch only sees the normalized code.
        var code = TranslationPromptCatalog.NormalizeLanguage(language);
        return code switch
        {
            "zh" => language.Contains("TW", StringComparison.OrdinalIgnoreCase)
                || language.Contains("HK", StringComparison.OrdinalIgnoreCase)
                || language.Contains("Hant", StringComparison.OrdinalIgnoreCase) ? "ZH-HANT" : "ZH-HANS",
            "en" => "EN-US",
            "" => "ZH-HANS",
            _ => code.ToUpperInvariant()
        };
    }

    public void Dispose()
    {
        if (ownsClient)
            client.Dispose();
    }
}
