/*
 * Holds two immutable settings records with defaults: app-wide preferences and the options for a
 * recognition session. Both are records, so they compare by value, and a changed copy is made with
 * a `with` expression.
 */
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models;

/// <summary>
/// All properties are init-only with defaults, so `new AppSettings()` gives a full configuration.
/// SaveAudio is the one flag that defaults to false.
/// </summary>
public sealed record AppSettings
{
    public int SchemaVersion { get; init; } = 1;
    public string SourceLanguage { get; init; } = "en";
    public string TargetLanguage { get; init; } = "zh-CN";
    public string TranslationProvider { get; init; } = "TencentCloud";
    public bool GameMode { get; init; } = true;
    public bool SaveAudio { get; init; }
    public int MaximumVisibleSentences { get; init; } = 2;
    public double OverlayOpacity { get; init; } = 0.59;
    public double OriginalFontSize { get; init; } = 15;
    public double TranslationFontSize { get; init; } = 19;
}

/// <summary>
/// Only the first three parameters are required. Equality compares LanguageHints and Hotwords by
/// reference, not by their contents. Hotwords defaults to null rather than an empty list.
/// </summary>
public sealed record AlibabaRecognitionOptions(
    string ModelId,
    string LanguageCode,
    IReadOnlyList<string> LanguageHints,
    int SentenceSilenceMs = 400,
    int MaxSentenceDurationMs = 8000,
    string VadSensitivity = "standard",
    bool SemanticPunctuationEnabled = false,
    bool MultiThresholdEnabled = true,
    bool InverseTextNormalizationEnabled = true,
    bool WordTimestampsEnabled = false,
    bool SpeakerDiarizationEnabled = false,
    bool EmotionEnabled = true,
    double VadThreshold = 0,
    string ContextPrompt = "",
    IReadOnlyList<RecognitionHotword>? Hotwords = null,
    bool DisfluencyRemovalEnabled = false,
    int SpeakerCount = 0,
    string VocabularyId = "",
    int SampleRate = 0,
    bool Heartbeat = true,
    bool StreamResults = true,
    bool LongSentenceProtection = true,
    string Channel = "teammate",
    int VocabularyWordCount = 0,
    int LocalTaskFinishSilenceMs = 3000,
    int TimeoutSeconds = 5);
