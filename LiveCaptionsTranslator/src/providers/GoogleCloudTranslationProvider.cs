/*
 * Sends one caption segment to a Google Cloud Translation v2 endpoint and returns the translated
 * text as this provider's override of TranslateCoreAsync. The constructor either adopts a caller's
 * HttpClient or creates its own with a 20-second timeout, and it records which one it did so that
 * Dispose releases only a client it created. Each call builds a JSON body, stores that exact text
 * as a request snapshot, posts it with the key in a header, and parses the first translation. A
 * missing key, a non-success status or a missing translation each become a
 * TranslationProviderException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

public sealed class GoogleCloudTranslationProvider : TranslationProviderBase, IDisposable
{
    private readonly HttpClient client;
    private readonly string apiKey;
    private readonly Uri endpoint;
    private readonly bool ownsClient;

    public GoogleCloudTranslationProvider(
        string apiKey,
        HttpClient? client = null,
        Uri? endpoint = null)
    {
        this.apiKey = apiKey;
        this.client = client ?? ClientNetwork.CreateHttpClient();
        // The timeout is changed only on a client this instance created, so a caller's client
        // keeps its own settings.
        if (client is null)
        {
            this.client.Timeout = TimeSpan.FromSeconds(20);
        }
        this.endpoint = endpoint ?? new Uri(
            "https://translation.googleapis.com/language/translate/v2");
        ownsClient = client is null;
    }

    public override string Name => "GoogleCloud";

    protected override async Task<string> TranslateCoreAsync(
        TranslationRequest request,
        CancellationToken cancellationToken)
    {
        // The key is checked on each call rather than in the constructor, so the provider can be
        // built with an empty key and fails only when it is used.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new TranslationProviderException(
                TranslationError.CredentialsMissing,
                "Google Cloud API Key 未配置。");
        }

        var payload = new
        {
            q = request.SourceText,
            source = request.SourceLanguage.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                ? "ja" : "en",
            target = "zh-CN",
            format = "text"
        };
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            endpoint);
        message.Headers.TryAddWithoutValidation("X-goog-api-key", apiKey);
        message.Content = JsonContent.Create(payload);
        // The content is read back as a string so the snapshot holds exactly the serialized JSON
        // that is sent.
        RecordRequestSnapshot(ModelRequestSnapshot.Capture(
            "llm",
            "google-translate-http",
            await message.Content.ReadAsStringAsync(cancellationToken),
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision));

        using var response = await client.SendAsync(message, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(
                TranslationError.Provider,
                $"Google Cloud 返回 HTTP {(int)response.StatusCode}。");
        }

        using var document = JsonDocument.Parse(body);
        // The response must contain data.translations with at least one element that has
        // translatedText, and only that first element is used.
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("translations", out var translations) ||
            translations.GetArrayLength() == 0 ||
            !translations[0].TryGetProperty("translatedText", out var translated))
        {
            throw new TranslationProviderException(
                TranslationError.InvalidResponse,
                "Google Cloud 响应中没有译文。");
        }

        // Entities in the returned text, such as "&amp;", are decoded back to plain characters,
        // and a JSON null becomes an empty string.
        return WebUtility.HtmlDecode(translated.GetString() ?? string.Empty);
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            client.Dispose();
        }
    }
}
