/*
 * Sends each translation request as a single non-streaming chat completions call to an
 * OpenAI-compatible endpoint with Bearer authentication and returns the content of the first
 * choice. The request carries the shared system and user prompts at temperature 0, and its
 * serialized body is recorded as a snapshot before sending. AlibabaBailianTranslationProvider only
 * fixes the display name and a default endpoint and passes everything else to this base.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

/// <summary>
/// OpenAI-compatible chat completions provider. This path is request/response based.
/// </summary>
public class OpenAiCompatibleTranslationProvider : TranslationProviderBase, IDisposable
{
    private readonly HttpClient client;
    private readonly Uri endpoint;
    private readonly string apiKey;
    private readonly string model;
    private readonly bool ownsClient;

    public OpenAiCompatibleTranslationProvider(
        string name,
        Uri endpoint,
        string model,
        string apiKey,
        HttpClient? client = null)
    {
        Name = name;
        // Used as the full request URL with no path appended, so it must point directly at the
        // chat completions resource.
        this.endpoint = endpoint;
        this.model = model;
        this.apiKey = apiKey;
        this.client = client ?? ClientNetwork.CreateHttpClient();
        if (client is null)
        {
            // The 30-second timeout is set only on a client created here.
            this.client.Timeout = TimeSpan.FromSeconds(30);
        }
        ownsClient = client is null;
    }

    public override string Name { get; }

    protected override async Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken)
    {
        // Checked on each call rather than in the constructor, so a provider can be built without
        // a key and fails with CredentialsMissing only when it is used.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new TranslationProviderException(TranslationError.CredentialsMissing, $"{Name} API Key 未配置。");
        }

        // Temperature sits at the top level of the payload here, not inside an options object as
        // in the Ollama request.
        var payload = new
        {
            model,
            temperature = 0,
            stream = false,
            messages = new object[]
            {
                new { role = "system", content = TranslationPrompt.BuildSystemPrompt(request) },
                new { role = "user", content = TranslationPrompt.BuildUserPrompt(request) }
            }
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Content = JsonContent.Create(payload);
        var requestKind = request.Segment.Revision > 1 ? "revision" : "initial";
        RecordRequestSnapshot(ModelRequestSnapshot.Capture(
            "llm",
            requestKind,
            await message.Content.ReadAsStringAsync(cancellationToken),
            request.Segment.SessionId,
            request.Segment.Id,
            request.Segment.Revision,
            "segment"));

        using var response = await client.SendAsync(message, cancellationToken);
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new TranslationProviderException(TranslationError.Provider, $"{Name} 返回 HTTP {(int)response.StatusCode}。");
        }

        using var document = JsonDocument.Parse(responseText);
        // Only the first choice is used; an absent or empty choices array, or a choice without
        // message content, is reported as InvalidResponse.
        if (!document.RootElement.TryGetProperty("choices", out var choices) ||
            choices.GetArrayLength() == 0 ||
            !choices[0].TryGetProperty("message", out var choiceMessage) ||
            !choiceMessage.TryGetProperty("content", out var content))
        {
            throw new TranslationProviderException(TranslationError.InvalidResponse, $"{Name} 响应中没有译文。");
        }
        return content.GetString() ?? string.Empty;
    }

    public void Dispose()
    {
        if (ownsClient) client.Dispose();
    }
}

/// <summary>
/// Supplies the name AlibabaBailian and a default compatible-mode endpoint when none is given; a
/// supplied endpoint must already be the full chat completions URL.
/// </summary>
public sealed class AlibabaBailianTranslationProvider : OpenAiCompatibleTranslationProvider
{
    public AlibabaBailianTranslationProvider(string model, string apiKey, HttpClient? client = null, Uri? endpoint = null)
        : base(
            "AlibabaBailian",
            endpoint ?? new Uri("https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions"),
            model,
            apiKey,
            client)
    {
    }
}
