/*
 * Describes which text-to-speech models support which transport protocol and audio settings, and
 * checks a runtime profile against that table before synthesis. Validate looks up the model and
 * protocol pair through Get, which throws when the pair is unknown, then throws again if any
 * profile value falls outside that entry's limits. The language helpers turn a language code into
 * a type name or a spoken-instruction sentence. The request record bundles text, profile, timeouts
 * and optional callbacks for one streaming synthesis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace LiveCaptionsTranslator.tts;

/// <summary>
/// Formats and SampleRates hold the allowed values; the Supports flags decide whether Validate
/// range-checks a setting or requires its neutral default.
/// </summary>
public sealed record TtsCapability(
    string ModelId,
    TtsProtocol Protocol,
    IReadOnlySet<string> Formats,
    IReadOnlySet<int> SampleRates,
    bool SupportsBitrate,
    bool SupportsVolume,
    bool SupportsSpeechRate,
    bool SupportsPitch,
    bool SupportsInstruction);

public static class TtsModelCapabilities
{
    /// <summary>
    /// WebSocket entries allow only pcm and Http entries only wav or mp3, matched
    /// case-insensitively. No entry supports bitrate, so Bitrate must be 0 for every listed model.
    /// </summary>
    private static readonly TtsCapability[] Values =
    [
        new("qwen-audio-3.1-tts-flash", TtsProtocol.WebSocket, new HashSet<string>(["pcm"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true),
        new("qwen-audio-3.1-tts-flash", TtsProtocol.Http, new HashSet<string>(["wav", "mp3"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true),
        new("qwen-audio-3.0-tts-flash", TtsProtocol.WebSocket, new HashSet<string>(["pcm"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true),
        new("qwen-audio-3.0-tts-flash", TtsProtocol.Http, new HashSet<string>(["wav", "mp3"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true),
        new("qwen-audio-3.0-tts-plus", TtsProtocol.Http, new HashSet<string>(["wav", "mp3"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true),
        new("qwen-audio-3.0-tts-plus", TtsProtocol.WebSocket, new HashSet<string>(["pcm"], StringComparer.OrdinalIgnoreCase), new HashSet<int>([8_000, 16_000, 22_050, 24_000, 44_100, 48_000]), false, true, true, true, true)
    ];

    /// <summary>
    /// Any normalized code other than ja, en or zh maps to "Auto".
    /// </summary>
    public static string LanguageTypeName(string language) => TtsModelDescriptor.NormalizeLanguage(language) switch
    {
        "ja" => "Japanese",
        "en" => "English",
        "zh" => "Chinese",
        _ => "Auto"
    };

    public static string LanguageDirective(string language)
    {
        var code = TtsModelDescriptor.NormalizeLanguage(language);
        // Blank or auto codes yield an empty directive, so no instruction is added.
        if (string.IsNullOrWhiteSpace(code) || code.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "";
        var option = RecognitionLanguageCatalog.All.FirstOrDefault(item => item.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(option?.DisplayName)) return "";
        // Keeps only the text before a full-width parenthesis, so a display name "X（Y）" gives
        // "请用X朗读。".
        var name = option.DisplayName.Split('（')[0].Trim();
        return name.Length == 0 ? "" : "请用" + name + "朗读。";
    }

    /// <summary>
    /// Model ids match case-insensitively but the protocol must match exactly; with duplicate pairs
    /// the first table entry wins.
    /// </summary>
    public static TtsCapability Get(string modelId, TtsProtocol protocol)
        => Values.FirstOrDefault(value => value.ModelId.Equals(modelId, StringComparison.OrdinalIgnoreCase) && value.Protocol == protocol)
           ?? throw new ArgumentException("所选模型不支持该传输协议。", nameof(protocol));

    public static void Validate(TtsModelRuntimeProfile profile)
    {
        var capability = Get(profile.ModelId, profile.Protocol);
        // For example, SampleRate 11025 fails for every entry, and any non-blank instruction fails
        // only where SupportsInstruction is false.
        if (string.IsNullOrWhiteSpace(profile.VoiceId) ||
            !capability.Formats.Contains(profile.Format) ||
            !capability.SampleRates.Contains(profile.SampleRate) ||
            profile.Volume is < 0 or > 100 ||
            profile.SpeechRate is < 0.5 or > 2.0 ||
            (capability.SupportsPitch && profile.Pitch is < 0.5 or > 2.0) ||
            (!capability.SupportsBitrate && profile.Bitrate != 0) ||
            (!capability.SupportsVolume && profile.Volume != 50) ||
            (!capability.SupportsSpeechRate && Math.Abs(profile.SpeechRate - 1.0) > 0.0001) ||
            (!capability.SupportsPitch && Math.Abs(profile.Pitch) > 0.0001) ||
            (!capability.SupportsInstruction && profile.Instructions?.Any(pair => !string.IsNullOrWhiteSpace(pair.Value)) == true))
        {
            throw new ArgumentException("TTS参数与所选模型/协议能力不兼容。", nameof(profile));
        }
    }
}

public sealed record TtsStreamingRequest(
    string Text,
    string Language,
    TtsModelRuntimeProfile Profile,
    string RequestId = "",
    ITtsChunkPlayer? StreamingPlayer = null,
    Action? StreamingInputCompleted = null,
    int ConnectionTimeoutSeconds = 5,
    int FirstAudioTimeoutSeconds = 3,
    int InterPacketTimeoutSeconds = 5,
    int TotalTimeoutSeconds = 45,
    Action<string, string>? WireRequestSent = null,
    UsageContext? UsageContext = null,
    Action<TtsAudioResult>? AudioReady = null)
{
    /// <summary>
    /// Internal and not positional, so it can only be set by an object initializer from within this
    /// assembly.
    /// </summary>
    internal PersonalVoiceWebSocketAccess? PersonalVoiceAccess { get; init; }
}
