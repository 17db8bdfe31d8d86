using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.apis;

/// <summary>
/// The plain text translators of the caption loop, by API name (Setting.ApiName). The cloud
/// providers run through TranslationProviderFactory; LMStudio and OpenRouter are chat models
/// configured by their entries in Setting.Configs. Every function throws on failure, and the
/// caption loop shows the message.
/// </summary>
public static class TranslateAPI
{
    private const string LMStudio = "LMStudio";
    private const string OpenRouter = "OpenRouter";
    private static readonly Uri OpenRouterEndpoint = new("https://openrouter.ai/api/v1/chat/completions");
    private static readonly Lazy<HttpClient> Client = new(() => ClientNetwork.CreateHttpClient(TimeSpan.FromSeconds(30)));
    /// <summary>
    /// One provider per API name and model root, kept for the process, so their HTTP clients are
    /// reused from sentence to sentence.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Api, string ModelRoot), ITranslationProvider> Providers = new();

    public static readonly Dictionary<string, Func<string, CancellationToken, Task<string>>> TRANSLATE_FUNCTIONS = new()
    {
        [TranslationProviderFactory.AlibabaBailian] = (text, token) => ProviderTranslate(TranslationProviderFactory.AlibabaBailian, text, token),
        [TranslationProviderFactory.Tencent] = (text, token) => ProviderTranslate(TranslationProviderFactory.Tencent, text, token),
        [TranslationProviderFactory.Google] = (text, token) => ProviderTranslate(TranslationProviderFactory.Google, text, token),
        [TranslationProviderFactory.DeepL] = (text, token) => ProviderTranslate(TranslationProviderFactory.DeepL, text, token),
        [TranslationProviderFactory.OpenAI] = (text, token) => ProviderTranslate(TranslationProviderFactory.OpenAI, text, token),
        [LMStudio] = LMStudioTranslate,
        [OpenRouter] = OpenRouterTranslate
    };

    private static readonly HashSet<string> LLMBasedApis = new(StringComparer.Ordinal)
    {
        TranslationProviderFactory.AlibabaBailian, TranslationProviderFactory.OpenAI, LMStudio, OpenRouter
    };

    private static string ApiName => Translator.Setting?.ApiName ?? "";

    /// <summary>
    /// The function of the selected API. An unknown or empty name gives a function that fails
    /// with a message asking for a translation service.
    /// </summary>
    public static Func<string, CancellationToken, Task<string>> TranslateFunction =>
        TRANSLATE_FUNCTIONS.TryGetValue(ApiName, out var function)
            ? function
            : (_, _) => Task.FromException<string>(new InvalidOperationException("尚未选择可用的翻译服务。"));

    /// <summary>
    /// LLM translators take whole sentences with their own context handling, so the caption loop
    /// does not wrap the sentence in 🔤 context markers for them.
    /// </summary>
    public static bool IsLLMBased => LLMBasedApis.Contains(ApiName);

    private static async Task<string> ProviderTranslate(string api, string text, CancellationToken token)
    {
        var setting = Translator.Setting;
        string modelRoot = setting?.ModelRoot ?? "";
        var provider = Providers.GetOrAdd((api, modelRoot), key => TranslationProviderFactory.Create(key.Api, key.ModelRoot));
        var now = DateTimeOffset.Now;
        var segment = new CaptionSegment($"legacy-{Guid.NewGuid():N}", 1, setting?.SourceLanguage ?? "ja", text, now, now, true);
        var result = await provider.TranslateAsync(segment, Array.Empty<CaptionSegment>(), token);
        if (result.Error != TranslationError.None)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.ErrorMessage) ? $"{api} 翻译失败。" : result.ErrorMessage);
        return result.TranslatedText;
    }

    /// <summary>
    /// The target is Setting.TargetLanguage, or Chinese when none is set.
    /// </summary>
    private static string SystemPrompt()
    {
        string target = string.IsNullOrWhiteSpace(Translator.Setting?.TargetLanguage) ? "zh-CN" : Translator.Setting.TargetLanguage;
        return $"把用户发来的游戏语音字幕翻译成{target}，只输出译文，不要解释。";
    }

    private static List<BaseLLMConfig.Message> Messages(string text) =>
    [
        new() { role = "system", content = SystemPrompt() },
        new() { role = "user", content = text }
    ];

    private static T Config<T>(string api) where T : TranslateAPIConfig =>
        Translator.Setting?[api] as T ?? throw new InvalidOperationException($"{api} 尚未配置。");

    /// <summary>
    /// LM Studio's local REST API: POST {ApiUrl}/chat with the model, system prompt and input;
    /// the reply's "output" is the text, either as a string or as a list of message parts.
    /// </summary>
    private static async Task<string> LMStudioTranslate(string text, CancellationToken token)
    {
        var config = Config<LMStudioConfig>(LMStudio);
        var body = new
        {
            model = config.ModelName,
            system_prompt = SystemPrompt(),
            input = text,
            temperature = config.Temperature,
            stream = false
        };
        using var response = await Client.Value.PostAsJsonAsync(config.ApiUrl.TrimEnd('/') + "/chat", body, token);
        using var document = await ReadJsonAsync(response, LMStudio, token);
        if (!document.RootElement.TryGetProperty("output", out var output))
            throw new InvalidOperationException("LM Studio 返回内容缺少 output。");
        if (output.ValueKind == JsonValueKind.String) return output.GetString() ?? "";
        if (output.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("LM Studio 返回的 output 格式无效。");
        return string.Concat(output.EnumerateArray()
            .Where(part => part.ValueKind == JsonValueKind.Object
                && (!part.TryGetProperty("type", out var type) || type.GetString() == "message")
                && part.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            .Select(part => part.GetProperty("content").GetString()));
    }

    /// <summary>
    /// OpenRouter's OpenAI-compatible chat completions, with reasoning turned off.
    /// </summary>
    private static async Task<string> OpenRouterTranslate(string text, CancellationToken token)
    {
        var config = Config<OpenRouterConfig>(OpenRouter);
        if (string.IsNullOrWhiteSpace(config.ApiKey))
            throw new InvalidOperationException("OpenRouter API Key 未配置。");
        using var request = new HttpRequestMessage(HttpMethod.Post, OpenRouterEndpoint)
        {
            Content = JsonContent.Create(new OpenRouterRequestData(config.ModelName, Messages(text), config.Temperature))
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);
        using var response = await Client.Value.SendAsync(request, token);
        using var document = await ReadJsonAsync(response, OpenRouter, token);
        if (!document.RootElement.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array
            || choices.GetArrayLength() == 0
            || !choices[0].TryGetProperty("message", out var message)
            || !message.TryGetProperty("content", out var content))
            throw new InvalidOperationException("OpenRouter 返回内容缺少译文。");
        return content.GetString()?.Trim() ?? "";
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, string api, CancellationToken token)
    {
        string body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{api} 请求失败：HTTP {(int)response.StatusCode}。");
        try { return JsonDocument.Parse(body); }
        catch (JsonException ex) { throw new InvalidOperationException($"{api} 返回的不是有效 JSON。", ex); }
    }
}
