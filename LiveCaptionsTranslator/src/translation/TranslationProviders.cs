/*
 * Turns a provider key into a configured ITranslationProvider. Per-provider settings are read from
 * the protected credential store, and defaults fill in any missing keys. The factory also reports
 * which features each key supports and what model name to show for it. When the commercial client
 * is enabled, only the Alibaba Bailian key is accepted, and the commercial direct provider is
 * returned in place of any locally configured one. The two local models are served through
 * llama.cpp server wrappers that use fixed file paths under the model root.
 */
using System.Net.Http;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.providers;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.security;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Feature flags for a provider; Capabilities builds them from the provider key.
/// </summary>
public sealed record TranslationProviderCapabilities(
    bool SupportsCustomPrompt,
    bool SupportsContext,
    bool SupportsNativeStreaming);

public static class TranslationProviderFactory
{
    /// <summary>
    /// Keys are matched by ordinal, case-sensitive comparison in the switches below, so a
    /// differently cased key is rejected as unknown.
    /// </summary>
    public const string Tencent = "TencentCloud";
    public const string LegacyAlibabaMachine = "AlibabaCloudMT";
    public const string AlibabaBailian = "AlibabaBailian";
    public const string Google = "GoogleCloud";
    public const string DeepL = "DeepL";
    public const string OpenAI = "OpenAI";
    public const string Ollama = "Ollama";
    public const string HyMt2 = "Hy-MT2";
    public const string QwenLocal = "Qwen3-1.7B";

    /// <summary>
    /// User-facing labels per key; DeepL and OpenAI use their key as the label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DisplayNames = new Dictionary<string, string>
    {
        [Tencent] = "腾讯云翻译",
        [AlibabaBailian] = "阿里百炼 Qwen3.7 Flash",
        [Google] = "Google Cloud 翻译",
        [DeepL] = DeepL,
        [OpenAI] = OpenAI,
        [Ollama] = "Ollama（本地入口已隐藏）",
        [HyMt2] = "Hy-MT2（本地入口已隐藏）",
        [QwenLocal] = "Qwen3 1.7B（本地入口已隐藏）"
    };

    public static ITranslationProvider Create(
        string provider,
        string modelRoot,
        ProtectedCredentialStore? credentialStore = null)
    {
        // The commercial guard runs before anything is loaded, so any other key throws; the
        // Bailian key passes and is handled at the commercial return below.
        if (CommercialClient.Instance.Enabled
            && !string.Equals(provider, AlibabaBailian, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("商业版只允许使用专用后端提供的阿里云翻译服务。");
        }
        var store = credentialStore ?? new ProtectedCredentialStore();
        // A missing stored entry becomes an empty dictionary, so every Value lookup then returns
        // its fallback.
        var values = store.Load(provider)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // For example, an Ollama entry without a model key yields qwen3:1.7b, and a missing apiKey
        // yields an empty string.
        string Value(string key, string fallback = "")
            => values.TryGetValue(key, out var value) ? value : fallback;
        if (CommercialClient.Instance.Enabled)
            return new CommercialDirectTranslationProvider(CommercialClient.Instance);
        // Alibaba credentials come from the recognition store under the asr purpose. If none
        // exist, Bailian gets a fixed endpoint and an empty API key.
        var alibaba = new CloudRecognitionCredentialStore(store).LoadAlibaba(purpose: "asr");
        return provider switch
        {
            Tencent => new TencentTranslationProvider(),
            AlibabaBailian => new AlibabaQwen37FlashTranslationProvider(
                alibaba is null ? new Uri("https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions")
                    : AlibabaEndpointResolver.Compatible(alibaba,"chat/completions"),
                alibaba?.ApiKey ?? ""),
            Google => new GoogleCloudTranslationProvider(Value("apiKey")),
            DeepL => new DeepLTranslationProvider(
                Value("apiKey"),
                !string.Equals(Value("paidApi"), "true", StringComparison.OrdinalIgnoreCase)),
            OpenAI => new OpenAiResponsesTranslationProvider(
                Value("model", "gpt-5-mini"),
                Value("apiKey")),
            Ollama => new OllamaTranslationProvider(
                Value("model", "qwen3:1.7b"),
                new Uri(Value("endpoint", "http://127.0.0.1:11434/"))),
            HyMt2 => CreateLocal(modelRoot, true),
            QwenLocal => CreateLocal(modelRoot, false),
            _ => throw new InvalidOperationException($"未知翻译服务：{provider}")
        };
    }

    /// <summary>
    /// Only Bailian and OpenAI report all three capabilities; every other key, including unknown
    /// ones, reports none.
    /// </summary>
    public static TranslationProviderCapabilities Capabilities(string provider)
        => provider is AlibabaBailian or OpenAI
            ? new TranslationProviderCapabilities(true, true, true)
            : new TranslationProviderCapabilities(false, false, false);

    /// <summary>
    /// Bailian shows a non-blank modelId when one is given and otherwise a fixed name; unlisted
    /// keys fall back to the key itself.
    /// </summary>
    public static string ModelName(string provider, string? modelId = null)
        => provider switch
        {
            AlibabaBailian when !string.IsNullOrWhiteSpace(modelId) => modelId,
            AlibabaBailian => "qwen3.7-flash",
            OpenAI => "OpenAI 自定义模型",
            Tencent => "腾讯云翻译",
            Google => "Google Cloud Translation",
            DeepL => DeepL,
            _ => provider
        };

    public static bool EnsureAlibabaBailianCredentials(
        ProtectedCredentialStore? credentialStore = null,
        CloudRecognitionCredentialStore? recognitionStore = null)
    {
        return false;
    }

    /// <summary>
    /// Each local model has its own fixed port, 18080 for Hy-MT2 and 18081 for Qwen, so the two
    /// servers do not bind the same port.
    /// </summary>
    private static ITranslationProvider CreateLocal(string root, bool hyMt2)
    {
        var server = Path.Combine(root,"runtimes","llama.cpp","b10107","llama-server.exe");
        var model = hyMt2
            ? Path.Combine(root,"models","translation","hy-mt2-1.8b-q4","Hy-MT2-1.8B-Q4_K_M.gguf")
            : Path.Combine(root,"models","translation","qwen3-1.7b-q4","Qwen3-1.7B-Q4_K_M.gguf");
        var port = hyMt2 ? 18080 : 18081;
        var service = new LlamaCppService(new LocalLlmOptions(server,model,port));
        return hyMt2
            ? new HyMt2TranslationProvider(service)
            : new Qwen3LocalTranslationProvider(service);
    }
}
