/*
 * Holds a fixed table of Alibaba speech-recognition model descriptors and answers lookups against
 * it. Public string constants carry the exact model ids. The static Models list pairs each id with
 * names, a family, a transport, capability flags and one of the shared language sets. Get finds a
 * descriptor by id, ForTeammate and ForSelf filter the table on two role flags, and
 * SupportsLanguage combines Get with either the automatic-detection flag or a set lookup. All
 * state is static and is built once, when the class is first used.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

public static class AlibabaAsrModelCatalog
{
    /// <summary>
    /// These ids are the model names sent to the service, and AlibabaEndpointResolver escapes them
    /// into URL paths, so changing a value also changes its route. Constants from here through
    /// Qwen3OmniRealtime belong to streaming entries in Models, which use the task WebSocket,
    /// realtime WebSocket or Omni realtime transports.
    /// </summary>
    public const string FunRealtime = "fun-asr-realtime";
    public const string FunRealtime20260228 = "fun-asr-realtime-2026-02-28";
    public const string FunRealtime20251107 = "fun-asr-realtime-2025-11-07";
    public const string FunRealtime20250915 = "fun-asr-realtime-2025-09-15";
    public const string FunFlash8kRealtime = "fun-asr-flash-8k-realtime";
    public const string FunFlash8kRealtime20260128 = "fun-asr-flash-8k-realtime-2026-01-28";
    /// <summary>
    /// In Models these Qwen-ASR ids use the realtime WebSocket transport, which
    /// AlibabaEndpointResolver.RealtimeWebSocket addresses with the id as a query parameter or as a
    /// path segment.
    /// </summary>
    public const string QwenRealtime = "qwen3-asr-flash-realtime";
    public const string QwenAudio3FlashStreaming = "qwen-audio-3.0-asr-flash-streaming";
    public const string QwenRealtime20260210 = "qwen3-asr-flash-realtime-2026-02-10";
    public const string QwenRealtime20251027 = "qwen3-asr-flash-realtime-2025-10-27";
    public const string ParaformerRealtime = "paraformer-realtime-v2";
    public const string ParaformerRealtimeV1 = "paraformer-realtime-v1";
    public const string ParaformerRealtime8kV2 = "paraformer-realtime-8k-v2";
    public const string ParaformerRealtime8kV1 = "paraformer-realtime-8k-v1";
    public const string OmniPlusRealtime = "qwen3.5-omni-plus-realtime";
    public const string OmniFlashRealtime = "qwen3.5-omni-flash-realtime";
    public const string Qwen3OmniRealtime = "qwen3-omni-flash-realtime";
    /// <summary>
    /// Constants from here down belong to entries that submit finished audio, using the
    /// asynchronous recorded, OpenAI-style audio, multimodal HTTP or Omni HTTP transports.
    /// AlibabaEndpointResolver.Api also compares QwenAudio31Flash's value as a literal string, so
    /// renaming it here alone would change that routing.
    /// </summary>
    public const string FunRecorded = "fun-asr";
    public const string FunMtlRecorded = "fun-asr-mtl";
    public const string FunFlashRecorded = "fun-asr-flash-2026-06-15";
    public const string QwenRecorded = "qwen3-asr-flash";
    public const string QwenAudio31Flash = "qwen-audio-3.1-asr-flash";
    public const string QwenFileTrans = "qwen3-asr-flash-filetrans";
    public const string ParaformerRecorded = "paraformer-v2";
    public const string OmniPlusRecorded = "qwen3.5-omni-plus";
    public const string OmniFlashRecorded = "qwen3.5-omni-flash";
    public const string Qwen3OmniRecorded = "qwen3-omni-flash";

    /// <summary>
    /// Matches ids while ignoring case and returns the first descriptor in Models order, so a
    /// duplicate id further down could never be reached. An unknown or misspelled id throws
    /// ArgumentException instead of returning null. A null id fails every Equals comparison and
    /// ends in the same throw.
    /// </summary>
    public static AlibabaAsrModelDescriptor Get(string id) =>
        Models.FirstOrDefault(model => model.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ??
        throw new ArgumentException($"未知的阿里云 ASR 模型：{id}", nameof(id));

    /// <summary>
    /// Keeps Models order and builds a new array on every call.
    /// </summary>
    public static IReadOnlyList<AlibabaAsrModelDescriptor> ForTeammate() =>
        Models.Where(model => model.SupportsTeammate).ToArray();

    /// <summary>
    /// Works like ForTeammate but filters on SupportsSelf, so an entry with both flags set appears
    /// in both lists.
    /// </summary>
    public static IReadOnlyList<AlibabaAsrModelDescriptor> ForSelf() =>
        Models.Where(model => model.SupportsSelf).ToArray();

    /// <summary>Reflects Alibaba model language support while allowing automatic detection where declared.</summary>
    public static bool SupportsLanguage(string modelId, string language)
    {
        // Get throws for an unknown model id, so this method never answers false for an id it does
        // not know.
        var model = Get(modelId);
        // "auto" is checked first, ignoring case, and is answered only from the automatic-language
        // flag. Any other code is looked up in the model's set, which ignores case but compares
        // whole strings. So "EN" matches "en", but a regional form such as "zh-CN" does not,
        // because nothing here strips subtags the way AlibabaLanguageHintsPolicy.Normalize does.
        return string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase)
            ? model.SupportsAutomaticLanguage
            : model.SupportedLanguages.Contains(language);
    }

    /// <summary>
    /// Builds a case-insensitive set so that SupportsLanguage accepts any casing; repeated codes in
    /// the arguments collapse into one entry.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] values) =>
        new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Several descriptors share these language sets. They sit above Models because static
    /// initializers run in textual order; if they were moved below it, they would still be null
    /// when the descriptors are built.
    /// </summary>
    private static readonly IReadOnlySet<string> FunLanguages = Set(
        "zh", "en", "ja", "ko", "vi", "th", "id", "ms", "tl", "hi", "ar", "fr", "de", "es", "pt", "ru", "it",
        "nl", "sv", "da", "fi", "no", "el", "pl", "cs", "hu", "ro", "bg", "hr", "sk");
    private static readonly IReadOnlySet<string> QwenLanguages = Set(
        "zh", "yue", "en", "ja", "de", "ko", "ru", "fr", "pt", "ar", "it", "es", "hi", "id", "th", "tr", "uk",
        "vi", "cs", "da", "fil", "fi", "is", "ms", "no", "pl", "sv");
    /// <summary>
    /// These narrow sets serve single-purpose snapshots. For example,
    /// SupportsLanguage(FunFlash8kRealtime, "en") looks in ChineseOnly and returns false.
    /// </summary>
    private static readonly IReadOnlySet<string> ChineseEnglishJapanese = Set("zh", "en", "ja");
    private static readonly IReadOnlySet<string> ChineseEnglish = Set("zh", "en");
    private static readonly IReadOnlySet<string> ChineseOnly = Set("zh");
    private static readonly IReadOnlySet<string> ParaformerLanguages = Set("zh", "yue", "en", "ja", "ko", "de", "fr", "ru");
    private static readonly IReadOnlySet<string> OmniLanguages = Set("zh", "en", "de", "fr", "it", "cs", "id", "th", "ko", "pl", "ja", "vi", "fi", "pt", "es", "nl", "ru", "ms", "ca", "sv", "tr", "uk", "ro", "sk", "da", "is", "no", "mk", "el", "hu", "gl", "fil", "hr", "bs", "sl", "bg", "kk", "be", "lv", "et", "az", "ug", "sw", "hi", "eo", "ky", "tg", "ceb", "af", "ar", "lt", "jv", "bn", "fa", "he", "pa", "gu", "mn", "ast", "kn", "mr", "ia", "ml", "mt", "nn", "te", "ur", "ka", "eu", "ta", "or", "sr", "mi");
    private static readonly IReadOnlySet<string> Qwen3OmniLanguages = Set("zh", "en", "de", "fr", "it", "th", "ko", "ja", "ru", "es", "pt");

    /// <summary>
    /// Get searches this list in order, and ForTeammate and ForSelf return entries in the same
    /// order. Each descriptor is built positionally, so each boolean maps to a constructor
    /// parameter by place alone. Entries pass different numbers of booleans, leaving the remaining
    /// parameters to the constructor's defaults. Inserting or reordering one argument silently
    /// shifts every flag after it. Notes is the only argument passed by name.
    /// </summary>
    public static IReadOnlyList<AlibabaAsrModelDescriptor> Models { get; } =
    [
        new AlibabaAsrModelDescriptor(FunRealtime, "Fun-ASR 实时版（推荐游戏字幕）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, FunLanguages, true, true, true, true, true, true,
            Notes: "低延迟持续识别，支持200～6000毫秒静音断句、游戏上下文和阿里热词表ID。"),
        new AlibabaAsrModelDescriptor(FunRealtime20260228, "Fun-ASR 实时版 2026-02-28（中英日）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, ChineseEnglishJapanese, true, false, true, true, true, true,
            Notes: "中英日专项快照，支持方言、静音断句和阿里热词表ID。"),
        new AlibabaAsrModelDescriptor(FunRealtime20251107, "Fun-ASR 实时版 2025-11-07（稳定快照）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, FunLanguages, true, true, true, true, true, true,
            Notes: "固定版本的多语种实时识别，能力与当前稳定版接近。"),
        new AlibabaAsrModelDescriptor(FunRealtime20250915, "Fun-ASR 实时版 2025-09-15（中英旧快照）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, ChineseEnglish, true, false, true, true, true, true,
            Notes: "只支持中文和英语的旧快照；新项目通常选择稳定版。"),
        new AlibabaAsrModelDescriptor(FunFlash8kRealtime, "Fun-ASR Flash 8k 实时版（电话中文）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, false, ChineseOnly, true, false, true, true, true, true,
            Notes: "8kHz中文电话音频专用；软件会自动重采样，游戏语音通常不推荐。"),
        new AlibabaAsrModelDescriptor(FunFlash8kRealtime20260128, "Fun-ASR Flash 8k 2026-01-28（电话中文）", "Fun-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, false, ChineseOnly, true, false, true, true, true, true,
            Notes: "固定的8kHz中文电话快照；游戏语音通常不推荐。"),
        new AlibabaAsrModelDescriptor(QwenAudio3FlashStreaming, "Qwen-Audio 3.0 ASR Flash 流式版", "Qwen-Audio-3.0-ASR", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, FunLanguages, true, true, true, true, true, false,
            Notes: "Qwen-Audio 3.0 实时流式识别。支持中英日提示、自动语种、已发布热词表，以及后台语义/VAD断句参数。"),
        new AlibabaAsrModelDescriptor(QwenRealtime, "Qwen3-ASR Flash 实时版", "Qwen-ASR", AlibabaAsrTransport.RealtimeWebSocket,
            true, true, true, QwenLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "多语言、抗噪并返回情感；支持背景资料和术语文本，但不使用阿里热词表。"),
        new AlibabaAsrModelDescriptor(QwenRealtime20260210, "Qwen3-ASR Flash 实时版 2026-02-10", "Qwen-ASR", AlibabaAsrTransport.RealtimeWebSocket,
            true, true, true, QwenLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "Qwen3-ASR固定快照，支持多语言、背景资料和情感结果。"),
        new AlibabaAsrModelDescriptor(QwenRealtime20251027, "Qwen3-ASR Flash 实时版 2025-10-27（旧快照）", "Qwen-ASR", AlibabaAsrTransport.RealtimeWebSocket,
            true, true, true, QwenLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "Qwen3-ASR旧快照；需要固定旧行为时再选择。"),
        new AlibabaAsrModelDescriptor(ParaformerRealtime, "Paraformer V2 实时版", "Paraformer", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, true, ParaformerLanguages, true, false, true, true, true, true, true, true,
            Notes: "成熟的低延迟流式模型，支持自动语种、字级时间戳和阿里热词表ID。"),
        new AlibabaAsrModelDescriptor(ParaformerRealtimeV1, "Paraformer 实时 V1（旧版中文）", "Paraformer", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, false, ChineseOnly, true, false, true, true, true, true, true, true,
            Notes: "较早一代中文实时模型；新项目优先选择 V2 或 Fun-ASR。"),
        new AlibabaAsrModelDescriptor(ParaformerRealtime8kV2, "Paraformer 实时 8k V2（电话中文）", "Paraformer", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, false, ChineseOnly, true, false, true, true, true, true, true, true,
            Notes: "8kHz中文电话场景，软件会自动重采样；不推荐普通游戏语音。"),
        new AlibabaAsrModelDescriptor(ParaformerRealtime8kV1, "Paraformer 实时 8k V1（旧版电话中文）", "Paraformer", AlibabaAsrTransport.DashScopeTaskWebSocket,
            true, true, false, ChineseOnly, true, false, true, true, true, true, true, true,
            Notes: "旧版8kHz中文电话模型；只为兼容已有业务保留。"),
        new AlibabaAsrModelDescriptor(OmniPlusRealtime, "Qwen3.5-Omni Plus 实时版", "Qwen3.5-Omni", AlibabaAsrTransport.OmniRealtime,
            true, true, true, OmniLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "可通过中文场景说明理解游戏上下文，成本和延迟高于专用ASR。"),
        new AlibabaAsrModelDescriptor(OmniFlashRealtime, "Qwen3.5-Omni Flash 实时版", "Qwen3.5-Omni", AlibabaAsrTransport.OmniRealtime,
            true, true, true, OmniLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "上下文理解版的低成本选择，适合实验游戏黑话提示。"),
        new AlibabaAsrModelDescriptor(Qwen3OmniRealtime, "Qwen3-Omni Flash 实时版（上一代）", "Qwen3-Omni", AlibabaAsrTransport.OmniRealtime,
            true, true, true, Qwen3OmniLanguages, false, true, true, false, false, false, false, false, false, true,
            Notes: "上一代全模态实时模型，仍可调用；新项目优先选择Qwen3.5-Omni。"),
        new AlibabaAsrModelDescriptor(FunRecorded, "Fun-ASR 录音识别", "Fun-ASR", AlibabaAsrTransport.RecordedAsync,
            false, true, true, FunLanguages, true, false, false, false, false, true, false, true, true,
            Notes: "松开发言键后提交整句，准确但不会边说边出字。阿里热词表需要先在云端创建，本版暂不自动创建。"),
        new AlibabaAsrModelDescriptor(FunMtlRecorded, "Fun-ASR MTL 录音识别", "Fun-ASR", AlibabaAsrTransport.RecordedAsync,
            false, true, true, FunLanguages, true, false, false, false, false, true, false, true, true,
            Notes: "多语种录音文件识别，可选说话人区分。阿里热词表需要先在云端创建，本版暂不自动创建。"),
        new AlibabaAsrModelDescriptor(FunFlashRecorded, "Fun-ASR Flash 短录音版", "Fun-ASR", AlibabaAsrTransport.RecordedAsync,
            false, true, true, FunLanguages, false, true, false, false, false, false, false, false, false,
            Notes: "适合松键后提交的短句，可直接提交内存中的WAV，并用上下文提示增强游戏黑话。"),
        new AlibabaAsrModelDescriptor(QwenAudio31Flash, "Qwen-Audio 3.1 ASR Flash 非流式版", "Qwen-Audio-ASR", AlibabaAsrTransport.NativeMultimodalHttp,
            true, true, true, FunLanguages, true, true, false, false, false, false, false, false, false, false,
            Notes: "自己发言松键提交；队友发言按本地静音断句后提交，返回完整识别结果。"),
        new AlibabaAsrModelDescriptor(QwenRecorded, "Qwen3-ASR Flash 短录音版", "Qwen-ASR", AlibabaAsrTransport.OpenAiAudio,
            false, true, true, QwenLanguages, false, true, false, false, false, false, false, false, false, true,
            Notes: "短录音多语言识别，可用游戏场景说明增强上下文。"),
        new AlibabaAsrModelDescriptor(QwenFileTrans, "Qwen3-ASR Flash 文件转写版", "Qwen-ASR", AlibabaAsrTransport.RecordedAsync,
            false, true, true, QwenLanguages, false, false, false, false, false, false, false, true, false, true,
            Notes: "长录音异步转写；按键短句通常没有必要使用。"),
        new AlibabaAsrModelDescriptor(ParaformerRecorded, "Paraformer V2 录音识别", "Paraformer", AlibabaAsrTransport.RecordedAsync,
            false, true, true, ParaformerLanguages, true, false, false, false, false, true, true, true, true,
            Notes: "成熟的录音文件模型，支持自动语种、说话人区分和阿里热词表ID。"),
        new AlibabaAsrModelDescriptor(OmniPlusRecorded, "Qwen3.5-Omni Plus 录音理解", "Qwen3.5-Omni", AlibabaAsrTransport.OmniHttp,
            false, true, true, OmniLanguages, false, true, false, false, false, false, false, false, false, true,
            Notes: "理解能力强但成本较高，适合需要游戏上下文的完整发言。"),
        new AlibabaAsrModelDescriptor(OmniFlashRecorded, "Qwen3.5-Omni Flash 录音理解", "Qwen3.5-Omni", AlibabaAsrTransport.OmniHttp,
            false, true, true, OmniLanguages, false, true, false, false, false, false, false, false, false, true,
            Notes: "低成本音频理解，松键后返回完整文字。"),
        new AlibabaAsrModelDescriptor(Qwen3OmniRecorded, "Qwen3-Omni Flash 录音理解（上一代）", "Qwen3-Omni", AlibabaAsrTransport.OmniHttp,
            false, true, true, Qwen3OmniLanguages, false, true, false, false, false, false, false, false, false, true,
            Notes: "上一代短音频理解模型，松键后返回完整文字；新项目优先选择Qwen3.5-Omni。"),
    ];
}
