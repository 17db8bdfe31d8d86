/*
 * Keeps one immutable parameter record per TTS model and a store of them keyed by model id,
 * ignoring case. A lookup for an unsaved id returns a copy of the shared default carrying that id,
 * so no other model's saved values are reused. ForVoicePlayback and InstructionFor derive playback
 * settings and the style prompt from one record.
 */
namespace LiveCaptionsTranslator.tts;

/// <summary>模型拥有独立参数档案；切换模型时不得把此模型的参数带到另一协议。</summary>
public sealed record TtsModelRuntimeProfile(
    string? ModelId, TtsProtocol Protocol, string? VoiceId, string? Format,
    int SampleRate, int Bitrate, int Volume, double SpeechRate, double Pitch,
    IReadOnlyDictionary<string, string>? Instructions = null)
{
    public const string NewModelId = "qwen-audio-3.0-tts-flash";
    public const string PlusModelId = "qwen-audio-3.0-tts-plus";
    public const string Flash31ModelId = "qwen-audio-3.1-tts-flash";
    [Obsolete("仅用于识别并迁移旧配置，不再是可用模型。")]
    public const string LegacyModelId = "qwen3-tts-flash";
    public const string NewDefaultVoice = "longanhuan_v3.6";

    /// <summary>
    /// Compares against the three current ids only, ignoring case; null and the legacy id give
    /// false.
    /// </summary>
    public static bool IsQwenAudio(string? modelId) =>
        modelId?.Equals(NewModelId, StringComparison.OrdinalIgnoreCase) == true
        || modelId?.Equals(PlusModelId, StringComparison.OrdinalIgnoreCase) == true
        || modelId?.Equals(Flash31ModelId, StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// This is the default for every unsaved model: WebSocket, raw PCM at 22050 Hz, speech rate
    /// 1.1. Its map ignores key case, and InstructionFor reads only the "en" key and "style:" keys
    /// from it.
    /// </summary>
    public static TtsModelRuntimeProfile DevelopmentDefault { get; } =
        new(NewModelId, TtsProtocol.WebSocket, NewDefaultVoice, "pcm", 22050, 0, 50, 1.1, 1d,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["zh"] = "自然、清晰、稍快，用于游戏队伍交流，不要夸张。",
                ["en"] = "Natural, clear, slightly brisk team-game communication; do not exaggerate.",
                ["ja"] = "自然で明瞭、やや速めのゲームチーム会話。誇張しない。"
            });
    [Obsolete("仅供旧配置迁移测试使用，不得用于运行时选择。")]
    public static TtsModelRuntimeProfile LegacyDefault { get; } =
        new(LegacyModelId, TtsProtocol.Http, "Cherry", "wav", 24000, 0, 50, 1, 0, null);
    /// <summary>
    /// The environment argument is not read; every value yields DevelopmentDefault.
    /// </summary>
    public static TtsModelRuntimeProfile ResolveDefault(string? environment) => DevelopmentDefault;
    /// <summary>
    /// Qwen audio models get a modified copy; any other id gets the same instance back.
    /// </summary>
    internal TtsModelRuntimeProfile ForVoicePlayback() => IsQwenAudio(ModelId)
        ? this with { Protocol = TtsProtocol.WebSocket, Format = "pcm", Bitrate = 0 } : this;
    public string InstructionFor(string? language)
    {
        var fixedLanguage = TtsModelCapabilities.LanguageDirective(language);
        // The "en" entry is the fallback for every language. A non-blank "style:" entry for the
        // normalized language replaces it.
        var persisted = Instructions?.TryGetValue("en", out var global) == true ? global?.Trim() ?? "" : "";
        if (Instructions?.TryGetValue("style:" + models.TtsModelDescriptor.NormalizeLanguage(language), out var perLanguage) == true && !string.IsNullOrWhiteSpace(perLanguage))
            persisted = perLanguage.Trim();
        if (string.IsNullOrWhiteSpace(persisted)) return fixedLanguage;
        // The directive and the style text are joined with no separator. Blank style text leaves
        // the directive on its own.
        return string.IsNullOrWhiteSpace(fixedLanguage) ? persisted : fixedLanguage + persisted;
    }
}

public sealed class TtsModelProfileStore
{
    private readonly Dictionary<string, TtsModelRuntimeProfile> profiles;
    /// <summary>
    /// ToDictionary throws if two profiles share an id when case is ignored, or if an id is null.
    /// </summary>
    public TtsModelProfileStore(IEnumerable<TtsModelRuntimeProfile>? values = null)
    {
        profiles = (values ?? Array.Empty<TtsModelRuntimeProfile>())
            .ToDictionary(value => value.ModelId!, StringComparer.OrdinalIgnoreCase);
    }
    public IReadOnlyCollection<TtsModelRuntimeProfile> All => profiles.Values.ToArray();
    /// <summary>
    /// The fallback copy is not stored; call Save to keep it.
    /// </summary>
    public TtsModelRuntimeProfile Get(string modelId, string? environment) =>
        profiles.TryGetValue(modelId, out var profile) ? profile : TtsModelRuntimeProfile.ResolveDefault(environment) with { ModelId = modelId };
    public void Save(TtsModelRuntimeProfile profile) => profiles[profile.ModelId!] = profile;
}
