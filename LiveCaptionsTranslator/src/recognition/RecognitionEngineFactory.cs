/*
 * Maps a string engine id to a speech recognition engine, and supplies the display name,
 * description and install check for each id. Create sends the Tencent and Alibaba ids to their
 * cloud engines. It sends other ids to a Python-backed local engine when HasModelFiles finds the
 * expected files under modelRoot. Anything left gets an UnavailableRecognitionEngine that carries
 * a reason. When the commercial client is enabled, every id except the Alibaba one is rejected
 * before any engine is built.
 */
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;

namespace LiveCaptionsTranslator.recognition;

public static class RecognitionEngineFactory
{
    public const string None = "none";
    public const string NemotronStreaming = "nemotron-streaming";
    public const string TencentStreaming = "tencent-streaming";
    public const string AlibabaStreaming = "alibaba-streaming";
    public const string GoogleStreaming = "google-streaming";
    public const string OpenAiStreaming = "openai-streaming";
    public const string ReazonInt8 = "reazon-int8";
    public const string SenseVoiceInt8 = "sensevoice-int8";
    public const string AnimeWhisper = "anime-whisper";
    public const string Qwen3Asr = "qwen3-asr";
    public const string KotobaWhisper = "kotoba-whisper";
    public const string WhisperSmall = "whisper-small";
    public const string WhisperMedium = "whisper-medium";

    /// <summary>
    /// Keyed by the id constants; GetDisplayName falls back to the raw id for any key missing here,
    /// so an id without an entry shows its own string.
    /// </summary>
    private static readonly Dictionary<string, string> DisplayNames = new()
    {
        [None] = "关闭",
        [NemotronStreaming] = "Nemotron 本地流式识别",
        [TencentStreaming] = "腾讯云流式识别",
        [AlibabaStreaming] = "阿里云流式识别",
        [GoogleStreaming] = "Google 云流式识别",
        [OpenAiStreaming] = "OpenAI 流式识别",
        [ReazonInt8] = "ReazonSpeech（日语快速，推荐）",
        [SenseVoiceInt8] = "SenseVoice（中英日混合）",
        [AnimeWhisper] = "Anime Whisper（动漫日语）",
        [Qwen3Asr] = "Qwen3-ASR（多语言大模型）",
        [KotobaWhisper] = "Kotoba Whisper（日语增强）",
        [WhisperSmall] = "Whisper Small（通用）",
        [WhisperMedium] = "Whisper Medium（更准但较慢）"
    };

    public static IRecognitionEngine Create(
        string engineId,
        string modelRoot,
        string vadSensitivity = "standard",
        RecognitionLanguage language = RecognitionLanguage.Japanese,
        int sentenceSilenceMs = 400,
        IReadOnlyList<RecognitionHotword>? hotwords = null,
        int maxSentenceDurationMs = 8000,
        AlibabaRecognitionOptions? alibabaOptions = null)
    {
        // This check runs before any routing, so in commercial mode even None or an installed
        // local model throws InvalidOperationException instead of yielding an unavailable engine.
        if (CommercialClient.Instance.Enabled && engineId != AlibabaStreaming)
            throw new InvalidOperationException("商业版只允许使用专用后端提供的阿里云识别服务。");
        // Tencent is built without any local file check, so this id never reaches the unavailable
        // path.
        if (engineId == TencentStreaming)
            return new TencentStreamingRecognitionEngine(language, sentenceSilenceMs,
                null, hotwords, maxSentenceDurationMs,
                vadSensitivity);

        if (engineId == AlibabaStreaming)
        {
            // Caller-supplied options are used as a whole; the defaults are built only when
            // alibabaOptions is null, taking the language code and hints from language and reusing
            // the silence, duration, VAD and hotword arguments.
            AlibabaRecognitionOptions options = alibabaOptions ?? new AlibabaRecognitionOptions(
                "fun-asr-realtime",
                language.ToCode(),
                AlibabaLanguageHintsPolicy.Resolve(language.ToCode()),
                sentenceSilenceMs,
                maxSentenceDurationMs,
                vadSensitivity,
                false, true, true, false, false, true,
                0d, "",
                hotwords,
                false, 0, "", 0,
                true, true, true,
                "teammate",
                0, 3000, 5);
            // The catalog entry for the chosen model decides the engine type: a model not marked
            // realtime gets the recorded engine, any other the streaming one.
            if (!AlibabaAsrModelCatalog.Get(options.ModelId).IsRealtime)
                return new AlibabaRecordedRecognitionEngine(options);
            return new AlibabaStreamingRecognitionEngine(options);
        }

        // Google and OpenAI have no case in HasModelFiles, so they reach the unavailable engine
        // with the cloud message; None also lands there, but with the model-files message because
        // IsCloud is false for it.
        if (HasModelFiles(engineId, modelRoot))
            return new PythonLocalRecognitionEngine(engineId, modelRoot, vadSensitivity, sentenceSilenceMs);
        return new UnavailableRecognitionEngine(
            engineId,
            GetDisplayName(engineId),
            IsCloud(engineId) ? "这个云端识别服务尚未接入" : "模型文件不完整：" + modelRoot);
    }

    public static string GetDisplayName(string engineId) =>
        DisplayNames.TryGetValue(engineId, out string? name) ? name : engineId;

    public static bool HasModelFiles(string engineId, string root)
    {
        // Builds root/models/parts, e.g. root "C:\app" with "japanese", "x" gives
        // C:\app\models\japanese\x on Windows.
        static string Model(string root, params string[] parts) =>
            Path.Combine([root, "models", ..parts]);
        return engineId switch
        {
            None => false,
            NemotronStreaming => Directory.Exists(Model(root, "streaming", NemotronStreaming)) &&
                File.Exists(Model(root, "streaming", NemotronStreaming, "tokens.txt")),
            ReazonInt8 => File.Exists(Model(root, "japanese", "reazonspeech-k2-v2", "encoder-epoch-99-avg-1.int8.onnx")) &&
                File.Exists(Model(root, "japanese", "reazonspeech-k2-v2", "decoder-epoch-99-avg-1.int8.onnx")) &&
                File.Exists(Model(root, "japanese", "reazonspeech-k2-v2", "joiner-epoch-99-avg-1.int8.onnx")),
            SenseVoiceInt8 => File.Exists(Model(root, "multilingual", "sensevoice-int8-2025-09-09", "model.int8.onnx")),
            AnimeWhisper => File.Exists(Model(root, "japanese", AnimeWhisper, "model.safetensors")),
            Qwen3Asr => File.Exists(Model(root, "multilingual", "qwen3-asr-0.6b", "model.safetensors")),
            KotobaWhisper => File.Exists(Model(root, "japanese", "kotoba-whisper-v2.2", "model.safetensors")),
            WhisperSmall => File.Exists(Model(root, "multilingual", WhisperSmall, "model.safetensors")),
            WhisperMedium => File.Exists(Model(root, "multilingual", WhisperMedium, "model.safetensors")),
            _ => false
        };
    }

    public static bool IsCloud(string engineId) =>
        engineId is TencentStreaming or AlibabaStreaming or GoogleStreaming or OpenAiStreaming;

    /// <summary>
    /// Prefers Nemotron, then ReazonSpeech; SenseVoice is returned without checking its files, so
    /// the chosen id may still produce an unavailable engine.
    /// </summary>
    public static string ResolveLocalFallback(string root) => HasModelFiles(NemotronStreaming, root)
        ? NemotronStreaming
        : HasModelFiles(ReazonInt8, root)
            ? ReazonInt8
            : SenseVoiceInt8;

    public static string GetDescription(string engineId) => engineId switch
    {
        ReazonInt8 => "纯日语速度快，最适合游戏对话。约 154 MB，预计识别延迟最低。",
        NemotronStreaming => "本地流式识别，边说边出临时字幕；模型尚未安装时会自动使用本地日语模型。",
        TencentStreaming => "腾讯云持续接收声音并增量返回临时文字，需要单独配置云端凭据。",
        AlibabaStreaming => "阿里云持续流式识别，凭据来自程序目录中的运行环境.json。",
        GoogleStreaming => "Google 云流式识别，需要可用网络和云端凭据。",
        OpenAiStreaming => "OpenAI 流式识别，需要可用网络和接口凭据。",
        SenseVoiceInt8 => "能在同一局里识别中文、英文和日语，速度快；纯日语准确率通常略低于 ReazonSpeech。",
        AnimeWhisper => "偏动漫、Galgame 风格日语。模型较大，CPU 加载和识别都会更慢。",
        Qwen3Asr => "可利用较长语境处理多语言，模型很大；当前电脑上适合准确率对比，不适合最低延迟。",
        KotobaWhisper => "日语自然对话表现好，模型较大，CPU 实时性一般。",
        WhisperSmall => "通用、稳定、资料多，速度和日语专用模型相比没有优势。",
        WhisperMedium => "准确率高于 Small，但 CPU 可能需要数秒，游戏实时字幕不建议长期使用。",
        _ => "未知识别引擎"
    };

    /// <summary>
    /// True only on Windows at version 10.0.20348 or later; the property re-evaluates on every
    /// read.
    /// </summary>
    public static bool SupportsProcessLoopback =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348);
}

/// <summary>
/// Health-check outcome: whether the engine is available, a message for the user, and how many
/// milliseconds the check took.
/// </summary>
public sealed record RecognitionHealthResult(
    bool IsAvailable,
    string Message,
    long ElapsedMilliseconds);
