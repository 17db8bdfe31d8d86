/*
 * Positional records carrying commercial-session settings: a local policy of timing, audio and
 * timeout values with an optional list of speech profiles, the profile shape it lists, and a voice
 * option description.
 */
#nullable enable
using System.Collections.Generic;

namespace LiveCaptionsTranslator.commercial
{
    /// <summary>
    /// Only the first six parameters lack defaults; TtsProfiles defaults to null rather than empty,
    /// so readers must handle null.
    /// </summary>
    public sealed record CommercialLocalPolicy(
        int SentenceSilenceMs,
        int MaxSentenceDurationMs,
        string VadSensitivity,
        int SampleRate,
        int PreHoldMilliseconds,
        int TailMilliseconds,
        bool ArabicNumberDisplay = true,
        string TtsAuditionText = "",
        int LocalTaskFinishSilenceMs = 3000,
        CommercialTtsRuntimeProfile[]? TtsProfiles = null,
        string TtsModelId = "",
        int AsrTimeoutSeconds = 5,
        int LlmTimeoutSeconds = 3,
        int TtsTimeoutSeconds = 3,
        bool UseJapaneseKanaForTts = false);

    /// <summary>
    /// Record equality compares Instructions by reference, not by its entries.
    /// </summary>
    public sealed record CommercialTtsRuntimeProfile(
        string ModelId,
        string Protocol,
        string VoiceId,
        string Format,
        int SampleRate,
        int Bitrate,
        int Volume,
        double SpeechRate,
        double Pitch,
        Dictionary<string, string>? Instructions = null);

    /// <summary>
    /// Models may be null, unlike Languages.
    /// </summary>
    public sealed record CommercialTtsVoiceOption(
        string VoiceId,
        string DisplayName,
        string[] Languages,
        string Gender,
        string Source,
        string[]? Models = null,
        string Style = "");
}
